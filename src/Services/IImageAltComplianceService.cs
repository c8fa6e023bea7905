using Umbraco.Cms.Core.Models;

namespace Bellenor.Umbraco.SEO.Services;

public interface IImageAltComplianceService
{
    IReadOnlyList<ImageAltViolation> FindViolations(IContent content);
}

/// <summary>
/// An image without alt text, and the property it was picked in.
/// </summary>
public record ImageAltViolation(string MediaName, string PropertyLabel);
