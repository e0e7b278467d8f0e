using System;
using System.Globalization;
using System.IO;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Services.KeyValue;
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
    /// The program as it starts, on the README's database, with a web root of its own and the
    /// settings given.
    /// </summary>
    public class AppFactory : WebApplicationFactory<Program>
    {
        private readonly bool _ownsWebRoot;
        private readonly (string Key, string Value)[] _settings;

        public string WebRoot { get; }

        public AppFactory() : this(null)
        {
        }

        internal AppFactory(string webRoot, params (string Key, string Value)[] settings)
        {
            _ownsWebRoot = webRoot == null;
            WebRoot = webRoot ?? Directory.CreateTempSubdirectory("backend-www").FullName;
            _settings = settings;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseWebRoot(WebRoot);
            foreach (var setting in _settings)
                builder.UseSetting(setting.Key, setting.Value);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_ownsWebRoot && Directory.Exists(WebRoot))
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

        /// <summary>
        /// Points the "seafile" key-value entry at a new folder holding the library "lib".
        /// </summary>
        public string NewSeafileRemote()
        {
            var remote = Directory.CreateTempSubdirectory("seafile").FullName;
            Directory.CreateDirectory(Path.Combine(remote, "lib"));
            using var scope = Scope();
            scope.ServiceProvider.GetRequiredService<IKeyValueRepo>().AddOrUpdate("seafile", new Seafile { Url = new Uri(remote).AbsoluteUri, Login = "site", Password = "site", Library = "lib" });
            return remote;
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFactory>
    {
    }
}
