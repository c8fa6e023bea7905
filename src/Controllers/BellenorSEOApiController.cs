/*
 * Request and response records for an SEO back-office API, plus an empty controller base holding
 * its route, version segment, access policy and API grouping.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Api.Common.Attributes;
using Umbraco.Cms.Web.Common.Routing;
using Bellenor.Umbraco.SEO.Models;

namespace Bellenor.Umbraco.SEO.Controllers;

/// <summary>
/// ContentId and Culture default to null, so callers may send only settings and page data.
/// </summary>
public record PageSchemaPreviewRequest(
    GlobalSeoSettings Settings,
    PageSchemaData PageData,
    Guid? ContentId = null,
    string? Culture = null);

public record MappableInnerProperty(string PropertyAlias, string Label, string PropertyEditorAlias);
public record MappableBlockInstance(Guid Key, string Preview, IReadOnlyDictionary<string, string> Values);
public record MappableBlockType(string ContentTypeAlias, string ContentTypeName, IReadOnlyList<MappableInnerProperty> Properties, IReadOnlyList<MappableBlockInstance> Instances);
/// <summary>
/// Nesting runs from property to block types, each with inner properties and instances;
/// IsBlockCollection marks the block case.
/// </summary>
public record MappableProperty(string PropertyAlias, string Label, string PropertyEditorAlias, bool IsBlockCollection, IReadOnlyList<MappableBlockType> BlockTypes);
public record MappablePropertiesResponse(IReadOnlyList<MappableProperty> Properties);

/// <summary>
/// Holds no actions; derived controllers share this route and policy.
/// </summary>
[ApiController]
[BackOfficeRoute("visarcseo/api/v{version:apiVersion}")]
[Authorize(Policy = "BellenorSEOSectionAccess")]
[MapToApi("visarcseo")]
public class BellenorSEOApiControllerBase : ControllerBase
{
}
