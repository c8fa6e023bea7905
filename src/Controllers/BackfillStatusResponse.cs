/*
 * Backfill status snapshot: whether a run is active and since when, plus the last run and last
 * failure, either of which may be null.
 */
using System;

namespace Bellenor.Umbraco.SEO.Controllers;

public record BackfillStatusResponse(
    bool IsRunning,
    DateTime? StartedAt,
    BackfillRecord? LastRun,
    int StalePageCount,
    bool LastRunCorrupted,
    BackfillFailure? LastFailure);
