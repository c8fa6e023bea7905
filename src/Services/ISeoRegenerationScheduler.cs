namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Starts the SEO cache regeneration flow.
/// </summary>
public interface ISeoRegenerationScheduler
{
    /// <summary>
    /// Requests a regeneration pass.
    /// </summary>
    void RequestRegeneration();
}
