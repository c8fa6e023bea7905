using System;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// Result of the last main-content-extraction backfill run.
/// </summary>
public record BackfillRecord(DateTime CompletedAt, int Processed, int Added, int Removed);
