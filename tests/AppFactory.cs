using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    /// <summary>
    /// The program as it starts, on the README's database, with a web root of its own.
    /// </summary>
    public class AppFactory : WebApplicationFactory<Program>
    {
        public string WebRoot { get; } = Directory.CreateTempSubdirectory("backend-www").FullName;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseWebRoot(WebRoot);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (Directory.Exists(WebRoot))
                Directory.Delete(WebRoot, true);
        }

        /// <summary>
        /// A scope of the program's container whose HttpContext has the request culture that a
        /// request to /{lang}/... gets.
        /// </summary>
        public IServiceScope Scope(string lang = "en")
        {
            var scope = Services.CreateScope();
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            var culture = new RequestCulture(lang);
            context.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(culture, null));
            CultureInfo.CurrentCulture = culture.Culture;
            CultureInfo.CurrentUICulture = culture.UICulture;
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            return scope;
        }
    }

    /// <summary>
    /// The program with Gallery.UseSeafile on, so it runs SeafileBackupService.
    /// </summary>
    public class SeafileAppFactory : AppFactory
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.UseSetting("Gallery:UseSeafile", "true");
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFactory>
    {
    }
}
