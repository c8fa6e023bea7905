using Umbraco.Cms.Core.Models;

namespace Bellenor.Umbraco.SEO.Services;

public interface IImageAltComplianceService
{
    IReadOnlyList<ImageAltViolation> FindViolations(IContent content);
}
