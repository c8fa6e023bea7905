/*
 * Pairs a Guid key with a name, compared by value as a record.
 */
using System;

namespace Bellenor.Umbraco.SEO.Controllers
{
    public record RootContentResponse(Guid Key, string Name);
}
