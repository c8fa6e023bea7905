/*
 * Positional record pairing the time a backfill failed with its error text.
 */
using System;

namespace Bellenor.Umbraco.SEO.Controllers;

public record BackfillFailure(DateTime FailedAt, string Error);
