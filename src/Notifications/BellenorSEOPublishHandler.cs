/*
 * Checks each content item in a publishing batch against the SEO rules and can cancel the publish.
 * Settings are read once per notification, and only items with a metaPageTitle property are
 * checked. Each item goes through four checks in turn: meta fields, image alt text, JSON-LD schema
 * and unpublished language variants. Each check adds an error or a warning message to the
 * notification. Errors only raise a shared flag, and Cancel is set from it after every item has
 * been checked, so editors see every problem at once.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

public class BellenorSEOPublishHandler
    : INotificationHandler<ContentPublishingNotification>
{
    // (alias, label, level selector)
    private static readonly (string Alias, string Label, Func<Models.SeoSettings, string> GetLevel)[] SeoFields =
    [
        ("metaPageTitle",       "Meta Page Title",       s => s.MetaTitleLevel),
        ("metaPageDescription", "Meta Page Description", s => s.MetaDescriptionLevel),
        ("metaPageHeading",     "Meta Page Heading",     s => s.MetaHeadingLevel),
    ];

    private readonly IKeyValueService _keyValueService;
    private readonly IRuntimeState _runtimeState;
    private readonly IImageAltComplianceService _imageAltComplianceService;
    private readonly ILogger<BellenorSEOPublishHandler> _logger;

    public BellenorSEOPublishHandler(
        IKeyValueService keyValueService,
        IRuntimeState runtimeState,
        IImageAltComplianceService imageAltComplianceService,
        ILogger<BellenorSEOPublishHandler> logger)
    {
        _keyValueService = keyValueService;
        _runtimeState = runtimeState;
        _imageAltComplianceService = imageAltComplianceService;
        _logger = logger;
    }

    public void Handle(ContentPublishingNotification notification)
    {
        // Checks run only at RuntimeLevel.Run; at any other level the publish goes ahead with no
        // messages.
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        var settings = SeoSettingsReader.GetSettings(_keyValueService, _logger);
        // This flag collects failures from every item in the batch, so one failing item cancels
        // the whole notification, including items that passed.
        var shouldCancel = false;

        foreach (var content in notification.PublishedEntities)
        {
            // Items without metaPageTitle skip all four checks, including the schema and hreflang
            // checks.
            if (!content.HasProperty("metaPageTitle"))
                continue;

            // ── SEO meta field compliance ─────────────────────────────────────────
            var ignoredFields = new List<string>();
            var requiredFields = new List<string>();

            foreach (var (alias, label, getLevel) in SeoFields)
            {
                // A field that varies by culture is checked in each culture being published.
                string?[] cultures = content.Properties.TryGetValue(alias, out var property) && property.PropertyType.VariesByCulture()
                    ? content.AvailableCultures.Where(c => notification.IsPublishingCulture(content, c)).ToArray()
                    : [null];

                // A field counts as missing if the property is absent or is blank or whitespace in
                // any checked culture. The invariant case checks the single null culture. For
                // example, a culture-varying title filled in for en-US but blank in da-DK, with
                // both being published, is missing. If the field varies by culture and no culture
                // is being published, the culture list is empty and the field passes.
                if (!content.HasProperty(alias)
                    || cultures.Any(culture => string.IsNullOrWhiteSpace(content.GetValue<string>(alias, culture))))
                {
                    // The level is read only once a field is missing: "none" drops it silently,
                    // "enforce" makes it required, and any other value produces a warning.
                    var level = getLevel(settings);
                    if (level == "none") continue;
                    if (level == "enforce")
                        requiredFields.Add(label);
                    else
                        ignoredFields.Add(label);
                }
            }

            // One error message per item lists every required label, joined with commas.
            if (requiredFields.Count > 0)
            {
                shouldCancel = true;
                notification.Messages.Add(new EventMessage(
                    "SEO Minimum Requirements",
                    $"Publish blocked for '{content.Name}': the following required fields are empty — {string.Join(", ", requiredFields)}. Please populate the SEO and Metadata tab.",
                    EventMessageType.Error));
            }

            if (ignoredFields.Count > 0)
            {
                notification.Messages.Add(new EventMessage(
                    "SEO Minimum Requirements",
                    $"'{content.Name}' is missing SEO fields: {string.Join(", ", ignoredFields)}. " +
                    $"Please populate the SEO and Metadata tab.",
                    EventMessageType.Warning));
            }

            // ── Image alt text compliance ────────────────────────────────────────
            var imageAltLevel = settings.ImageAltLevel;
            if (imageAltLevel != "none")
            {
                // Each violation is shown to the editor as "MediaName (PropertyLabel)".
                var violations = _imageAltComplianceService.FindViolations(content);
                if (violations.Count > 0)
                {
                    var violationList = string.Join(", ", violations.Select(v => $"{v.MediaName} ({v.PropertyLabel})"));
                    if (imageAltLevel == "enforce")
                    {
                        shouldCancel = true;
                        notification.Messages.Add(new EventMessage(
                            "SEO Minimum Requirements",
                            $"Publish blocked for '{content.Name}': the following images are missing alt text — {violationList}. Please add alt text to these items in the Media Library.",
                            EventMessageType.Error));
                    }
                    else
                    {
                        notification.Messages.Add(new EventMessage(
                            "SEO Minimum Requirements",
                            $"'{content.Name}' has images missing alt text: {violationList}. " +
                            $"Please add alt text to these items in the Media Library.",
                            EventMessageType.Warning));
                    }
                }
            }

            // ── JSON-LD schema type validation ───────────────────────────────────
            var schemaLevel = settings.SchemaValidationLevel;
            // The schema check needs both a non-"none" level and a schemaConfig property on the
            // item.
            if (schemaLevel != "none" && content.HasProperty("schemaConfig"))
            {
                var schemaErrors = SchemaValidationService.Validate(content);
                var schemaEnforceBlocks = new List<string>();
                var schemaErrorWarnings = new List<string>();

                foreach (var err in schemaErrors)
                {
                    // Only issues with "Error" severity block, and only under "enforce". Every
                    // other issue, including errors at a lower level, becomes part of a warning.
                    // Messages are joined with spaces, not commas.
                    if (err.Severity == "Error" && schemaLevel == "enforce")
                        schemaEnforceBlocks.Add(err.Message);
                    else
                        schemaErrorWarnings.Add(err.Message);
                }

                if (schemaEnforceBlocks.Count > 0)
                {
                    shouldCancel = true;
                    notification.Messages.Add(new EventMessage(
                        "Schema Validation",
                        $"Publish blocked for '{content.Name}': {string.Join(" ", schemaEnforceBlocks)} Please populate the Schema tab.",
                        EventMessageType.Error));
                }

                if (schemaErrorWarnings.Count > 0)
                {
                    notification.Messages.Add(new EventMessage(
                        "Schema Validation",
                        $"'{content.Name}' has incomplete schema fields: {string.Join(" ", schemaErrorWarnings)} Please populate the Schema tab.",
                        EventMessageType.Warning));
                }
            }

            // ── Hreflang unpublished variant warning ──────────────────────────────
            // Warn the editor so they know to publish all variants for correct hreflang output.
            if (content.CultureInfos is { Count: > 1 })
            {
                var unpublishedCultures = new List<string>();
                // Collects each culture whose IsCulturePublished is false. This check ignores the
                // settings levels and only ever warns.
                foreach (var cultureInfo in content.CultureInfos)
                {
                    if (!content.IsCulturePublished(cultureInfo.Culture))
                        unpublishedCultures.Add(cultureInfo.Culture);
                }

                if (unpublishedCultures.Count > 0)
                {
                    notification.Messages.Add(new EventMessage(
                        "Hreflang Warning",
                        $"'{content.Name}' has language variants that have not been published yet " +
                        $"({string.Join(", ", unpublishedCultures)}). " +
                        $"Hreflang tags will reference these unpublished URLs until all variants are live.",
                        EventMessageType.Warning));
                }
            }
        }

        // Cancel is assigned only here, after the loop, so the messages for every item are added
        // before the publish is stopped.
        if (shouldCancel)
            notification.Cancel = true;
    }
}
