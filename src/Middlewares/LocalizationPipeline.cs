/*
 * Sets up request localization from settings. Every configured language becomes a supported
 * culture and UI culture, the default language is the fallback, and the culture is taken only from
 * the "lang" route value.
 */
using IxlaVo.AspNetCore.Configurations;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Linq;

namespace IxlaVo.AspNetCore.Middlewares
{
    public class LocalizationPipeline
    {
        public void Configure(IApplicationBuilder app, IOptions<Settings> settings)
        {
            // new CultureInfo throws for a language name it does not recognize, so a bad
            // configured language fails here.
            var cultures = settings.Value.GetLanguages().Select(s => new CultureInfo(s)).ToList();
            var localizationOptions = new RequestLocalizationOptions
            {
                DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture(settings.Value.DefaultLanguage, settings.Value.DefaultLanguage),
                SupportedCultures = cultures,
                SupportedUICultures = cultures
            };

            // Replacing the provider list means query strings, cookies and Accept-Language headers
            // are ignored; requests without a lang route value get the default culture.
            localizationOptions.RequestCultureProviders = new[]
            {
                new Microsoft.AspNetCore.Localization.Routing.RouteDataRequestCultureProvider
                {
                    Options = localizationOptions
                    , RouteDataStringKey = "lang"
                    , UIRouteDataStringKey= "lang"
                }
            };

            app.UseRequestLocalization(localizationOptions);
        }
    }
}
