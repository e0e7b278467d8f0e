/*
 * Builds and runs the web host. It binds configuration sections to options and registers one MySQL
 * DbContext per service area, all on the same connection string. It then registers the content,
 * gallery, mail, localization and key-value services. After building, it applies languages from
 * settings and sets up the image service. Requests then pass the default-language redirect and the
 * gallery middleware before static files and controllers.
 */
using IxlaVo.AspNetCore.Api;
using IxlaVo.AspNetCore.Builder;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Extensions.Localization;
using IxlaVo.AspNetCore.Middlewares;
using IxlaVo.AspNetCore.Services.Backup;
using IxlaVo.AspNetCore.Services.DContent;
using IxlaVo.AspNetCore.Services.Gallery;
using IxlaVo.AspNetCore.Services.Images;
using IxlaVo.AspNetCore.Services.KeyValue;
using IxlaVo.AspNetCore.Services.Localizer;
using IxlaVo.AspNetCore.Services.Mail;
using IxlaVo.AspNetCore.Services.RawContent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");

services.Configure<Settings>(builder.Configuration.GetSection("Settings"));
services.Configure<Gallery>(builder.Configuration.GetSection("Gallery"));
services.Configure<SiteImagesConfiguration>(builder.Configuration.GetSection("SiteImages"));
services.Configure<MailConfiguration>(builder.Configuration.GetSection("MailConfiguration"));
// Lets route templates constrain a parameter with ":lang", which LanguageRouteConstraint checks
// against the configured languages.
services.Configure<RouteOptions>(o => o.ConstraintMap.Add("lang", typeof(LanguageRouteConstraint)));
// An exception in a background service is logged and the host keeps running instead of stopping.
services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);

// Each context goes through DbExtensions.UseMySql, so the server version is auto-detected on the
// first options build and reused by the other contexts.
services.AddDbContext<DContentDbContext>(o => o.UseMySql(connectionString));
services.AddDbContext<GalleryDbContext>(o => o.UseMySql(connectionString));
services.AddDbContext<KeyValueDbContext>(o => o.UseMySql(connectionString));
services.AddDbContext<LocalizationDbContext>(o => o.UseMySql(connectionString));
services.AddDbContext<MailDbContext>(o => o.UseMySql(connectionString));
services.AddDbContext<RawContentDbContext>(o => o.UseMySql(connectionString));

// One instance, shared with the providers that AddMailService and AddImagesService build.
services.AddSingleton<Microsoft.Extensions.Caching.Memory.IMemoryCache>(new MemoryCache(new MemoryCacheOptions()));
services.AddHttpContextAccessor();
services.AddSingleton<IStringLocalizerFactory, DbStringLocalizerFactory>();
services.AddScoped<IStringLocalizer>(sp => sp.GetRequiredService<IStringLocalizerFactory>().Create(null));
services.AddSingleton<RulesFactory>();
services.AddScoped<ElementsFactory>();
services.AddScoped<ICategory, CategoryManager>();
services.AddScoped<IContent, ContentManager>();
services.AddScoped<IContentApi, ApiContentManager>();
services.AddScoped<IRawContent, RawContentManager>();
services.AddScoped<ILocalizationManager, LocalizationManager>();
services.AddScoped<IKeyValueRepo, KeyValueRepo>();
services.AddScoped<IEmailSender, EmailSender>();
services.AddScoped<IGallery, GalleryManager>();
services.AddMailService();
services.AddImagesService();
services.AddBackupService();
// The Seafile backup service is hosted only when the Gallery section sets UseSeafile, the same
// flag that makes GalleryManager write backup markers.
if (builder.Configuration.GetSection("Gallery").Get<Gallery>().UseSeafile)
    services.AddHostedService<SeafileBackupService>();
// Every controller action runs the LocalizationPipeline middleware through this filter.
services.AddControllers(o => o.Filters.Add(new MiddlewareFilterAttribute(typeof(LocalizationPipeline))));

var app = builder.Build();
app.UseLanguagesFromSettings();
// Setup runs once at startup, before app.Run begins serving requests.
app.Services.GetRequiredService<IImages>().Setup();
// Order matters: the redirect and the gallery middleware see each request before UseStaticFiles
// could answer it from disk.
app.UseMiddleware<DefaultLanguageRedirectMiddleware>();
app.UseMiddleware<GalleryMiddleware>();
app.UseStaticFiles();
app.MapControllers();
app.Run();

public partial class Program
{
}
