/*
 * Sets up, once Umbraco reaches the Run level, what the SEO package reads from a site: a
 * document-to-document relation type, six data types, the SEO element type and an alt text
 * property on image media types. Each object is created only when it is missing, so a restart
 * leaves existing ones as they are. Each setup stage has its own try block, so a failure is logged
 * and the next stage still runs. The data types must come before the element type because its
 * properties look them up by key. The schema.org vocabulary then loads on a background task, and
 * only failures of that task are logged.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Models;
using Bellenor.Umbraco.SEO.Services;

namespace Bellenor.Umbraco.SEO.Notifications;

/// <summary>
/// Runs on application startup. Creates what the package reads from a site, leaving whatever
/// already exists alone: the internal-link relation type, the SEO data types, the
/// <c>seoAndMetadata</c> element type (composed into the existing document types on a first
/// install), and the alt text property on the image media types. Then loads the schema.org
/// vocabulary in the background.
/// </summary>
public class BellenorSEOSetupHandler : INotificationAsyncHandler<UmbracoApplicationStartedNotification>
{
    /// <summary>
    /// Fixed key of the internal-link relation type, so its Deploy UDI is the same on every environment.
    /// </summary>
    public static readonly Guid LinkRelationTypeKey = new("6f1d4a52-8c3e-4b7a-9e05-b2d4c1a7e3f8");

    /// <summary>
    /// An existing relation type with this alias is kept, even if its key differs from
    /// LinkRelationTypeKey.
    /// </summary>
    private const string LinkRelationTypeAlias = "bellenorSeoInternalLink";
    private const string CompositionAlias = "seoAndMetadata";
    /// <summary>
    /// This has the same value as CompositionAlias, but it names the tab inside the element type,
    /// not the element type itself.
    /// </summary>
    private const string SeoTabAlias = "seoAndMetadata";
    private const string SchemaTabAlias = "schema";

    /// <summary>
    /// A media type missing from the site is skipped, and so is one that already has an "alt"
    /// property.
    /// </summary>
    private static readonly string[] ImageMediaTypeAliases = ["Image", "umbracoMediaVectorGraphics"];

    // (alias, name, data type key) per tab, in the order they are shown.
    private static readonly (string Alias, string Name, Guid DataTypeKey)[] SeoProperties =
    [
        ("metaPageTitle", "Meta Page Title", SeoDataTypeService.MetaTitleDataTypeKey),
        ("metaPageDescription", "Meta Page Description", SeoDataTypeService.MetaDescriptionDataTypeKey),
        ("metaPageHeading", "Meta Page Heading", Constants.DataTypes.Guids.TextstringGuid),
        ("noIndex", "No Index", Constants.DataTypes.Guids.CheckboxGuid),
        ("noFollow", "No Follow", Constants.DataTypes.Guids.CheckboxGuid),
        ("canonicalUrl", "Canonical URL", SeoDataTypeService.CanonicalUrlDataTypeKey),
        ("ogTitle", "Open Graph Title", SeoDataTypeService.OgTitleDataTypeKey),
        ("ogDescription", "Open Graph Description", SeoDataTypeService.OgDescriptionDataTypeKey),
        ("ogImage", "Open Graph Image", Constants.DataTypes.Guids.MediaPicker3SingleImageGuid),
        ("twitterTitle", "Twitter Title", Constants.DataTypes.Guids.TextstringGuid),
        ("twitterDescription", "Twitter Description", Constants.DataTypes.Guids.TextstringGuid),
        ("twitterImage", "Twitter Image", Constants.DataTypes.Guids.MediaPicker3SingleImageGuid),
    ];

    /// <summary>
    /// These aliases also count in HealAsync's collision check, alongside the twelve SEO aliases.
    /// </summary>
    private static readonly (string Alias, string Name, Guid DataTypeKey)[] SchemaProperties =
    [
        ("schemaConfig", "Schema Config", SeoDataTypeService.SchemaConfigDataTypeKey),
    ];

    private readonly IRelationService _relationService;
    private readonly IDataTypeService _dataTypeService;
    private readonly IContentTypeService _contentTypeService;
    private readonly IMediaTypeService _mediaTypeService;
    private readonly PropertyEditorCollection _propertyEditors;
    private readonly IConfigurationEditorJsonSerializer _configurationEditorJsonSerializer;
    private readonly IShortStringHelper _shortStringHelper;
    private readonly ISchemaOrgVocabularyService _vocabularyService;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<BellenorSEOSetupHandler> _logger;

    public BellenorSEOSetupHandler(
        IRelationService relationService,
        IDataTypeService dataTypeService,
        IContentTypeService contentTypeService,
        IMediaTypeService mediaTypeService,
        PropertyEditorCollection propertyEditors,
        IConfigurationEditorJsonSerializer configurationEditorJsonSerializer,
        IShortStringHelper shortStringHelper,
        ISchemaOrgVocabularyService vocabularyService,
        IRuntimeState runtimeState,
        ILogger<BellenorSEOSetupHandler> logger)
    {
        _relationService = relationService;
        _dataTypeService = dataTypeService;
        _contentTypeService = contentTypeService;
        _mediaTypeService = mediaTypeService;
        _propertyEditors = propertyEditors;
        _configurationEditorJsonSerializer = configurationEditorJsonSerializer;
        _shortStringHelper = shortStringHelper;
        _vocabularyService = vocabularyService;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    /// <summary>
    /// Awaits the setup stages in order, then starts the vocabulary load without awaiting it, so
    /// startup never waits on the network.
    /// </summary>
    public async Task HandleAsync(UmbracoApplicationStartedNotification notification, CancellationToken cancellationToken)
    {
        // Skip entirely if the runtime isn't fully running (e.g. during install or upgrade)
        if (_runtimeState.Level != RuntimeLevel.Run)
            return;

        try
        {
            await EnsureLinkRelationTypeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bellenor SEO: failed to create the '{Alias}' relation type.", LinkRelationTypeAlias);
        }

        try
        {
            await EnsureDataTypesAsync();

            // Document types are healed only when the element type was created in this run. On
            // later starts, document types added since then are not composed automatically, and
            // HealAsync has to be called for them. A collision exception from healing is caught
            // and logged here.
            if (await EnsureCompositionAsync())
                await HealAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bellenor SEO: failed to set up the '{Alias}' composition.", CompositionAlias);
        }

        try
        {
            await EnsureAltTextAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bellenor SEO: failed to add alt text to the image media types.");
        }

        // The continuation runs only when the task faults. task.Exception is the
        // AggregateException wrapping whatever LoadVocabularyAsync threw.
        _ = Task.Run(LoadVocabularyAsync).ContinueWith(task =>
        {
            _logger.LogError(task.Exception, "Bellenor SEO: failed to load the schema.org vocabulary.");
        },
        TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Adds the <c>seoAndMetadata</c> composition to every document type that lacks it. Document types
    /// that define one of the SEO property aliases themselves are left unchanged and reported together.
    /// </summary>
    /// <exception cref="SeoCompositionCollisionException">One or more document types were left unchanged.</exception>
    public async Task HealAsync()
    {
        // Without the element type there is nothing to compose, so the method logs a warning and
        // returns without throwing.
        var composition = _contentTypeService.Get(CompositionAlias);
        if (composition is null)
        {
            _logger.LogWarning("Bellenor SEO: '{Alias}' element type not found — nothing to heal.", CompositionAlias);
            return;
        }

        // Builds a set of all 13 property aliases the composition brings, used to detect document
        // types that would clash with it.
        var seoAliases = SeoProperties.Concat(SchemaProperties).Select(p => p.Alias).ToHashSet();
        var collisions = new List<SeoCompositionCollision>();

        // Element types are skipped, so the composition is never added to itself or to block
        // element types.
        foreach (var contentType in _contentTypeService.GetAll().Where(ct => !ct.IsElement))
        {
            // Document types already composed with it are skipped, which makes repeated calls add
            // nothing twice.
            if (contentType.ContentTypeComposition.Any(c => c.Alias == CompositionAlias))
                continue;

            // For example, a document type that defines its own "noIndex" and "ogImage" is
            // recorded as (alias, ["noIndex", "ogImage"]) and is left without the composition.
            var conflicting = contentType.PropertyTypes.Select(p => p.Alias).Where(seoAliases.Contains).ToList();
            if (conflicting.Count > 0)
            {
                collisions.Add(new SeoCompositionCollision(contentType.Alias, conflicting));
                continue;
            }

            // The document type is saved only when AddContentType reports that the composition was
            // added.
            if (contentType.AddContentType(composition))
            {
                await _contentTypeService.UpdateAsync(contentType, Constants.Security.SuperUserKey);
                _logger.LogInformation("Bellenor SEO: added composition to content type '{Alias}'.", contentType.Alias);
            }
        }

        // The exception is thrown after the loop, so every document type without a clash is still
        // updated before the clashes are reported.
        if (collisions.Count > 0)
            throw new SeoCompositionCollisionException(collisions);
    }

    private async Task EnsureLinkRelationTypeAsync()
    {
        if (_relationService.GetRelationTypeByAlias(LinkRelationTypeAlias) is not null)
            return;

        // Both the parent and child object types are Document, so relations of this type link one
        // document to another.
        var documentObjectType = UmbracoObjectTypes.Document.GetGuid();
        var relationType = new RelationType("Bellenor SEO Internal Link", LinkRelationTypeAlias, false,
            documentObjectType, documentObjectType, false, LinkRelationTypeKey);

        await _relationService.CreateAsync(relationType, Constants.Security.SuperUserKey);
        _logger.LogInformation("Bellenor SEO: created '{Alias}' relation type.", LinkRelationTypeAlias);
    }

    private async Task EnsureDataTypesAsync()
    {
        // Limits come from a fresh GlobalSeoSettings, not from stored settings, so a data type
        // gets the default maxChars when it is created. Later changes to the settings don't touch
        // data types that already exist.
        var defaults = new GlobalSeoSettings();

        await EnsureDataTypeAsync(SeoDataTypeService.MetaTitleDataTypeKey, "SEO - Meta Title", Constants.PropertyEditors.Aliases.TextBox, defaults.MaxMetaTitleLength);
        await EnsureDataTypeAsync(SeoDataTypeService.MetaDescriptionDataTypeKey, "SEO - Meta Description", Constants.PropertyEditors.Aliases.TextArea, defaults.MaxMetaDescriptionLength);
        await EnsureDataTypeAsync(SeoDataTypeService.OgTitleDataTypeKey, "SEO - Open Graph Title", Constants.PropertyEditors.Aliases.TextBox, defaults.MaxOgTitleLength);
        await EnsureDataTypeAsync(SeoDataTypeService.OgDescriptionDataTypeKey, "SEO - Open Graph Description", Constants.PropertyEditors.Aliases.TextArea, defaults.MaxOgDescriptionLength);
        await EnsureDataTypeAsync(SeoDataTypeService.CanonicalUrlDataTypeKey, "SEO - Canonical URL", Constants.PropertyEditors.Aliases.TextBox, null);
        await EnsureDataTypeAsync(SeoDataTypeService.SchemaConfigDataTypeKey, "SEO - Schema Config", Constants.PropertyEditors.Aliases.TextArea, null);
    }

    private async Task EnsureDataTypeAsync(Guid key, string name, string editorAlias, int? maxChars)
    {
        // Existence is checked by key, so a data type renamed in the backoffice is still
        // recognised and kept.
        if (await _dataTypeService.GetAsync(key) is not null)
            return;

        // Any editor other than TextBox is treated as a TextArea, with the TextArea UI and Ntext
        // storage.
        var isTextBox = editorAlias == Constants.PropertyEditors.Aliases.TextBox;
        var dataType = new DataType(_propertyEditors[editorAlias], _configurationEditorJsonSerializer)
        {
            Key = key,
            Name = name,
            EditorUiAlias = isTextBox ? "Umb.PropertyEditorUi.TextBox" : "Umb.PropertyEditorUi.TextArea",
            DatabaseType = isTextBox ? ValueStorageType.Nvarchar : ValueStorageType.Ntext,
        };

        // A null maxChars leaves the configuration at its default. The canonical URL and schema
        // config data types are created this way, with no length limit.
        if (maxChars.HasValue)
            dataType.ConfigurationData = new Dictionary<string, object> { ["maxChars"] = maxChars.Value };

        await _dataTypeService.CreateAsync(dataType, Constants.Security.SuperUserKey);
        _logger.LogInformation("Bellenor SEO: created data type '{Name}'.", name);
    }

    /// <summary>
    /// Creates the <c>seoAndMetadata</c> element type; true when it was created now (a first install).
    /// </summary>
    private async Task<bool> EnsureCompositionAsync()
    {
        if (_contentTypeService.Get(CompositionAlias) is not null)
            return false;

        // A parent id of -1 places the element type at the root.
        var elementType = new ContentType(_shortStringHelper, -1)
        {
            Alias = CompositionAlias,
            Name = "SEO and Metadata",
            Icon = "icon-search",
            IsElement = true,
        };

        // The call order sets the tab order: the SEO tab first, then Schema.
        await AddPropertiesAsync(elementType, SeoTabAlias, "SEO and Metadata", SeoProperties);
        await AddPropertiesAsync(elementType, SchemaTabAlias, "Schema", SchemaProperties);

        // AddPropertyType creates the groups, and they are switched to tabs here before the
        // element type is saved.
        foreach (var tab in elementType.PropertyGroups)
            tab.Type = PropertyGroupType.Tab;

        await _contentTypeService.CreateAsync(elementType, Constants.Security.SuperUserKey);
        _logger.LogInformation("Bellenor SEO: created '{Alias}' element type.", CompositionAlias);
        return true;
    }

    private async Task AddPropertiesAsync(IContentType contentType, string tabAlias, string tabName,
        IEnumerable<(string Alias, string Name, Guid DataTypeKey)> properties)
    {
        foreach (var (alias, name, dataTypeKey) in properties)
        {
            // A missing data type throws before anything is saved, so the element type is not
            // created. This includes the built-in Textstring, Checkbox and single-image picker
            // types. HandleAsync logs the failure, and the next start tries again.
            var dataType = await _dataTypeService.GetAsync(dataTypeKey)
                ?? throw new InvalidOperationException($"Data type {dataTypeKey} for '{alias}' not found.");

            contentType.AddPropertyType(new PropertyType(_shortStringHelper, dataType, alias) { Name = name }, tabAlias, tabName);
        }
    }

    private async Task EnsureAltTextAsync()
    {
        // The Textstring data type is looked up once and shared by every image media type updated
        // below.
        var textstring = await _dataTypeService.GetAsync(Constants.DataTypes.Guids.TextstringGuid);

        foreach (var alias in ImageMediaTypeAliases)
        {
            var mediaType = _mediaTypeService.Get(alias);
            if (mediaType is null || mediaType.PropertyTypeExists("alt"))
                continue;

            // The new property goes into the media type's first property group.
            mediaType.AddPropertyType(new PropertyType(_shortStringHelper, textstring!, "alt") { Name = "Alt Text" },
                mediaType.PropertyGroups.First().Alias);

            await _mediaTypeService.UpdateAsync(mediaType, Constants.Security.SuperUserKey);
            _logger.LogInformation("Bellenor SEO: added alt text to media type '{Alias}'.", alias);
        }
    }

    /// <summary>
    /// GetAllTypesAsync runs whether the fetch succeeds or throws. A fetch exception still
    /// propagates after the finally block, faulting the task, so HandleAsync's continuation logs
    /// it.
    /// </summary>
    private async Task LoadVocabularyAsync()
    {
        try
        {
            await _vocabularyService.FetchAndCacheAsync();
        }
        finally
        {
            await _vocabularyService.GetAllTypesAsync();
        }
    }
}
