namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// State of the backfill job, shared for the lifetime of the application.
/// </summary>
public class BackfillJobStatus
{
}
