using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Security;
using Umbraco.Extensions;

namespace Bellenor.Umbraco.SEO.Authorization;

/// <summary>
/// Authorization requirement for BackOffice actions under the Bellenor SEO section.
/// This requirement is satisfied when the current user has access to the section alias ("BellenorSEO.Section").
/// </summary>
public class BellenorSEOSectionAccessRequirement : IAuthorizationRequirement { }

/// <summary>
/// Authorization handler that grants access for requirements of type BellenorSEOSectionAccessRequirement
/// when the current BackOffice user has access to the section with alias "BellenorSEO.Section".
/// </summary>
public class BellenorSEOSectionAccessHandler
    : AuthorizationHandler<BellenorSEOSectionAccessRequirement>
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public BellenorSEOSectionAccessHandler(IHttpContextAccessor httpContextAccessor) =>
        _httpContextAccessor = httpContextAccessor;

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        BellenorSEOSectionAccessRequirement requirement
    )
    {
        var backOfficeSecurityAccessor = _httpContextAccessor.HttpContext?.RequestServices
            .GetService<IBackOfficeSecurityAccessor>();

        var currentUser = backOfficeSecurityAccessor?.BackOfficeSecurity?.CurrentUser;

        if (
            currentUser != null
            && currentUser.HasSectionAccess("BellenorSEO.Section")
        )
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
