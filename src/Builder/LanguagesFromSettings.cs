/*
 * When the app pipeline is built, reads the language list from the Settings options and registers
 * each language as a culture with the localization manager.
 */
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Services.Localizer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Builder
{
    public static class LanguagesFromSettings
    {
        public static void UseLanguagesFromSettings (this IApplicationBuilder app)
        {
            // A scope lets scoped services be resolved from the root provider, and disposing it
            // after the loop releases them once every culture is added.
            using (var scoped = app.ApplicationServices.GetService<IServiceScopeFactory>().CreateScope())
            {
                var settings = scoped.ServiceProvider.GetService<IOptions<Settings>>().Value;
                var localize = scoped.ServiceProvider.GetService<ILocalizationManager>();

                foreach (var item in settings.GetLanguages())
                {
                    localize.AddCurlture(item);
                }
            }
        }
    }
}
