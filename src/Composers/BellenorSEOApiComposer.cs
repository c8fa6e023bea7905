/*
 * Registers the SEO add-on with Umbraco at start-up: a section-access authorization policy,
 * notification handlers for application start, content, media and public access events, its scoped
 * and singleton services, a redirect content finder, a route constraint, a named HTTP client and a
 * separate back-office OpenAPI document. The four application-started handlers are added in the
 * order migrations, setup, section grant, backfill. Several handler classes are registered for
 * more than one notification type, so each class must implement a handler interface for every type
 * it is added for.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using System.Net.Http;
using Umbraco.Cms.Api.Common.OpenApi;
using Umbraco.Cms.Api.Management.OpenApi;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;
using Bellenor.Umbraco.SEO.Authorization;
using Bellenor.Umbraco.SEO.Migrations;
using Bellenor.Umbraco.SEO.Notifications;
using Bellenor.Umbraco.SEO.Routing;
using Bellenor.Umbraco.SEO.Services;
using Umbraco.Cms.Core.Routing;

namespace Bellenor.Umbraco.SEO.Composers;

public class BellenorSEOApiComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        // BackOffice section authorization policy.
        builder.Services.AddAuthorization(options =>
        {
            // The policy passes only when BellenorSEOSectionAccessHandler calls Succeed, which
            // needs a back-office user with the section; with no user it fails.
            options.AddPolicy("BellenorSEOSectionAccess", p =>
            {
                // Limits authentication for this policy to the named OpenIddict validation scheme,
                // so the user comes from the access token that scheme validates.
                p.AuthenticationSchemes.Add("OpenIddict.Validation.AspNetCore");
                p.Requirements.Add(new BellenorSEOSectionAccessRequirement());
            });
        });

        // A singleton handler works here because it reads the current request through the accessor
        // and resolves IBackOfficeSecurityAccessor from RequestServices on each call instead of
        // holding scoped services.
        builder.Services.AddSingleton<IAuthorizationHandler, BellenorSEOSectionAccessHandler>();
        builder.Services.AddSingleton<IAuthorizationHandler, BellenorSEOSectionAccessHandler>();

        // Migration runner runs BEFORE the setup handler
        builder.AddNotificationAsyncHandler<UmbracoApplicationStartedNotification, RunMigrationsHandler>();

        // Setup on startup.
        builder.AddNotificationAsyncHandler<UmbracoApplicationStartedNotification, BellenorSEOSetupHandler>();

        // Section grant on startup.
        builder.AddNotificationAsyncHandler<UmbracoApplicationStartedNotification, BellenorSEOSectionGrantHandler>();

        // Backfill for existing installs, runs after migrations; last, so its background writes
        // don't overlap the writes of the start-up handlers above.
        builder.AddNotificationAsyncHandler<UmbracoApplicationStartedNotification, PublicSeoCacheBackfillHandler>();

        // Content type saving hook
        builder.Services.AddScoped<BellenorSEOSetupHandler>();
        builder.AddNotificationHandler<ContentTypeSavingNotification, BellenorSEOContentTypeHandler>();

        // Publishing and media saving hooks.
        builder.AddNotificationHandler<ContentPublishingNotification, BellenorSEOPublishHandler>();
        builder.AddNotificationHandler<MediaSavingNotification, BellenorSEOMediaAltHandler>();

        // Internal link tracking hooks.
        builder.AddNotificationHandler<ContentSavedNotification, BellenorSEOLinkTrackingHandler>();
        // The same link-tracking class also handles deletion and unpublishing, so a removed page
        // is handled by the same code as a saved one.
        builder.AddNotificationHandler<ContentDeletedNotification, BellenorSEOLinkTrackingHandler>();
        builder.AddNotificationHandler<ContentUnpublishedNotification, BellenorSEOLinkTrackingHandler>();

        // Sitemap hooks — content published, unpublished or deleted.
        builder.AddNotificationHandler<ContentPublishedNotification, BellenorSEOSitemapHandler>();
        // Unpublishing and deletion each reach two handlers: link tracking above and the sitemap
        // here.
        builder.AddNotificationHandler<ContentUnpublishedNotification, BellenorSEOSitemapHandler>();
        builder.AddNotificationHandler<ContentDeletedNotification, BellenorSEOSitemapHandler>();

        // Public Access hooks.
        builder.AddNotificationHandler<PublicAccessEntrySavedNotification, BellenorSEOPublicAccessHandler>();
        builder.AddNotificationHandler<PublicAccessEntryDeletedNotification, BellenorSEOPublicAccessHandler>();

        // Scoped services get one instance per request or scope, so they can depend on other
        // scoped Umbraco services.
        builder.Services.AddScoped<BellenorSEOLinkService>();
        builder.Services.AddScoped<SeoPageCacheService>();
        builder.Services.AddScoped<PublicSeoCacheService>();
        builder.Services.AddScoped<PublicSeoCacheRebuilder>();
        builder.Services.AddScoped<SitemapService>();
        builder.Services.AddScoped<RobotsTxtService>();
        builder.Services.AddScoped<MarkdownContentService>();
        builder.Services.AddScoped<LlmsTxtService>();
        builder.Services.AddScoped<IGlobalSeoSettingsService, GlobalSeoSettingsService>();
        builder.Services.AddScoped<ISeoDataTypeService, SeoDataTypeService>();
        builder.Services.AddScoped<IRedirectService, Services.RedirectService>();
        builder.Services.AddScoped<IImageAltComplianceService, ImageAltComplianceService>();

        // Append puts the redirect finder after the finders already in the collection, so it only
        // sees requests they did not resolve.
        builder.ContentFinders().Append<RedirectContentFinder>();
        builder.Services.AddMemoryCache();
        // Lets route templates use the markdownexportenabled constraint; ConstraintMap.Add throws
        // if the key already exists, so this must run only once.
        builder.Services.Configure<RouteOptions>(options =>
            options.ConstraintMap.Add("markdownexportenabled", typeof(MarkdownExportEnabledConstraint)));

        // Singletons keep one instance for the app's lifetime, so backfill status and scheduling
        // state are shared by every request and background job.
        builder.Services.AddSingleton<BackfillJobStatus>();
        builder.Services.AddSingleton<ISeoRegenerationScheduler, SeoRegenerationScheduler>();

        // Schema.org vocabulary.
        builder.Services.AddSingleton<ISchemaOrgVocabularyService, SchemaOrgVocabularyService>();

        // Builds the JSON-LD output from saved mappings.
        builder.Services.AddScoped<ISchemaOutputService, SchemaOutputService>();

        // Resolves field mappings to values for a node.
        builder.Services.AddScoped<ISchemaFieldMappingResolver, SchemaFieldMappingResolver>();

        // Consumers get this client through IHttpClientFactory by this exact name; requests longer
        // than 30 seconds are cancelled.
        builder.Services.AddHttpClient("Bellenor.Umbraco.SEO.SchemaOrg", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            // ParseAdd throws a FormatException if the value is not valid User-Agent syntax.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Bellenor.Umbraco.SEO/1.0 (+https://seo-addon.example)");
        });

        // Adds a separate back-office OpenAPI document named visarcseo, using back-office
        // authentication and the operation transformer below.
        builder.AddBackOfficeOpenApiDocument("visarcseo", doc => doc
            .WithTitle("Bellenor SEOBackoffice API")
            .WithBackOfficeAuthentication()
            .ConfigureOpenApiOptions(opt => opt.AddOperationTransformer<CustomOperationHandler>()));
    }

    /// <summary>
    /// Sets the OperationId of each action on a controller in the add-on's controllers namespace to
    /// its action name, e.g. an action GetSettings gets OperationId GetSettings.
    /// </summary>
    public class CustomOperationHandler : IOpenApiOperationTransformer
    {
        public Task TransformAsync(OpenApiOperation operation, OpenApiOperationTransformerContext context, CancellationToken cancellationToken)
        {
            // Only controller actions carry a ControllerActionDescriptor; any other endpoint keeps
            // its existing operation id.
            if (context.Description.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor
                && CanHandle(context.Description, controllerActionDescriptor))
            {
                operation.OperationId = Handle(context.Description);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The namespace prefix check ignores case, and a controller with no namespace gives null,
        /// which the is true test turns into false.
        /// </summary>
        private static bool CanHandle(
            ApiDescription apiDescription,
            ControllerActionDescriptor controllerActionDescriptor
        ) =>
            controllerActionDescriptor.ControllerTypeInfo.Namespace?
                .StartsWith(
                    "Bellenor.Umbraco.SEO.Controllers",
                    StringComparison.InvariantCultureIgnoreCase
                ) is true;

        /// <summary>
        /// Uses the action route value, not the controller name, and falls back to an empty string
        /// when it is missing.
        /// </summary>
        private static string Handle(ApiDescription apiDescription) =>
            apiDescription.ActionDescriptor.RouteValues["action"] ?? "";
    }
}
