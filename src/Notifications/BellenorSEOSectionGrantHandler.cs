using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.OperationStatus;
using Umbraco.Cms.Core.Strings;
using Bellenor.Umbraco.SEO.Authorization;

namespace Bellenor.Umbraco.SEO.Notifications;

/// <summary>
/// Runs on application startup. Grants the Bellenor SEO section to the Administrators
/// group (idempotent) and creates a "SEO Manager" user group pre-configured for section
/// access plus the Manage SEO permission (first run only).
/// </summary>
public class BellenorSEOSectionGrantHandler : INotificationAsyncHandler<UmbracoApplicationStartedNotification>
{
    internal const string ManagerGroupAlias = "bellenorSeoManager";

    private const string ManagerGroupName = "SEO Manager";
    private const string ManagerGroupIcon = "icon-search";

    private const string ManagerGroupDescription =
        "Can manage Bellenor SEO settings, redirects and indexing.";

    private const string SectionAlias = "BellenorSEO.Section";

    // The SEO Manager group is seeded exactly once; after that its permissions are
    // fully under the administrator's control and are never re-asserted.
    internal const string ManagerGroupCreatedKey = "Bellenor.Umbraco.SEO.ManagerGroupCreated";

    private readonly IUserGroupService _userGroupService;
    private readonly IKeyValueService _keyValueService;
    private readonly IShortStringHelper _shortStringHelper;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<BellenorSEOSectionGrantHandler> _logger;

    public BellenorSEOSectionGrantHandler(
        IUserGroupService userGroupService,
        IKeyValueService keyValueService,
        IShortStringHelper shortStringHelper,
        IRuntimeState runtimeState,
        ILogger<BellenorSEOSectionGrantHandler> logger)
    {
        _userGroupService = userGroupService;
        _keyValueService = keyValueService;
        _shortStringHelper = shortStringHelper;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public async Task HandleAsync(UmbracoApplicationStartedNotification notification, CancellationToken cancellationToken)
    {
        // Skip entirely if the runtime isn't fully running (e.g. during install or upgrade)
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        // Each step has its own try block, so a failure granting the Administrators section still
        // lets the manager group be created. Exceptions are logged rather than rethrown, so
        // startup carries on.
        try
        {
            await GrantSectionAsync(Constants.Security.AdminGroupAlias);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bellenor SEO: failed to grant section access to '{GroupAlias}'.", Constants.Security.AdminGroupAlias);
        }

        try
        {
            await EnsureManagerGroupAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bellenor SEO: failed to create the '{GroupAlias}' user group.", ManagerGroupAlias);
        }
    }

    /// <summary>
    /// Runs on every startup but only writes when the section is missing, so a grant that already
    /// exists causes no update.
    /// </summary>
    private async Task GrantSectionAsync(string groupAlias)
    {
        var group = await _userGroupService.GetAsync(groupAlias);

        if (group is null)
        {
            _logger.LogWarning("User group '{GroupAlias}' not found — Bellenor SEO section not granted.", groupAlias);
            return;
        }

        if (group.AllowedSections.Contains(SectionAlias))
            return; // already granted, nothing to do

        group.AddAllowedSection(SectionAlias);

        // The update is attributed to the super user, because no backend user exists at startup.
        await _userGroupService.UpdateAsync(group, Constants.Security.SuperUserKey);

        _logger.LogInformation("Bellenor SEO section granted to '{GroupAlias}' user group.", groupAlias);
    }

    private async Task EnsureManagerGroupAsync()
    {
        // Once the SEO Manager group has been created, its permissions are fully under
        // the administrator's control — we never re-assert them, so removing the Bellenor
        // SEO section or the Manage SEO permission sticks permanently.
        if (_keyValueService.GetValue(ManagerGroupCreatedKey) is not null)
            return;

        // The group may already exist — adopt it rather than attempting a duplicate create.
        if (await _userGroupService.GetAsync(ManagerGroupAlias) is not null)
        {
            // An existing group is adopted as it stands. Its sections and permissions are not
            // changed, and the key is set so the check never runs again.
            _keyValueService.SetValue(ManagerGroupCreatedKey, DateTime.UtcNow.ToString("O"));
            return;
        }

        // The group starts with only the Manage SEO permission and the Bellenor SEO section added
        // below. It gets no other sections or default permissions.
        var group = new UserGroup(_shortStringHelper)
        {
            Alias = ManagerGroupAlias,
            Name = ManagerGroupName,
            Icon = ManagerGroupIcon,
            Description = ManagerGroupDescription,
            Permissions = new HashSet<string> { BellenorSeoManageAction.ActionLetter },
        };
        group.AddAllowedSection(SectionAlias);

        var result = await _userGroupService.CreateAsync(group, Constants.Security.SuperUserKey);

        // DuplicateAlias means the alias appeared between the lookup above and this create. That
        // is treated like success, so later startups stop trying.
        if (result.Success || result.Status == UserGroupOperationStatus.DuplicateAlias)
        {
            // Only the key's presence is checked. The round-trip UTC timestamp is for information
            // only.
            _keyValueService.SetValue(ManagerGroupCreatedKey, DateTime.UtcNow.ToString("O"));

            if (result.Success)
                _logger.LogInformation("Bellenor SEO: created '{GroupName}' user group.", ManagerGroupName);
        }
        else
        {
            // Leave the key un-set so the next startup retries
            _logger.LogWarning("Bellenor SEO: could not create '{GroupAlias}' user group ({Status}).",
                ManagerGroupAlias, result.Status);
        }
    }
}
