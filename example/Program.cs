using Bellenor.Umbraco.SEO.Stubs;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

builder.CreateUmbracoBuilder()
    .AddBackOffice()
    .AddWebsite()
    .AddComposers()
    .Build();

// schema.org can't be reached from here: the package's vocabulary client is served by the stand-in in stubs/.
builder.Services.AddHttpClient("Bellenor.Umbraco.SEO.SchemaOrg")
    .ConfigurePrimaryHttpMessageHandler(() => new SchemaOrgStandInHandler());

WebApplication app = builder.Build();

await app.BootUmbracoAsync();

app.UseUmbraco()
    .WithMiddleware(u =>
    {
        u.UseBackOffice();
        u.UseWebsite();
    })
    .WithEndpoints(u =>
    {
        u.UseBackOfficeEndpoints();
        u.UseWebsiteEndpoints();
    });

await app.RunAsync();

public partial class Program { }
