using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Extensions;

namespace Bellenor.Umbraco.SEO.Authorization;

/// <summary>
/// Custom user group permission for managing the SEO BackOffice settings.
/// </summary>
public class BellenorSeoManageAction : IAction, IDiscoverable
{
    public const string ActionLetter = "Bellenor.SEO.Manage";
    public const string ActionAlias = "visarcseomanage";

    public string Letter => ActionLetter;
    public string Alias => ActionAlias;

    public bool ShowInNotifier => false;
    public bool CanBePermissionAssigned => true;
}

/// <summary>
/// Checks whether a user is an admin or has the Manage permission in any of their groups.
/// </summary>
internal static class BellenorSeoManagePermissionCheck
{
    public static bool HasManagePermission(IUser? user) =>
        user != null
        && (
            user.IsAdmin()
            || user.Groups.Any(g =>
                g.Permissions.Contains(BellenorSeoManageAction.ActionLetter)
            )
        );
}
