/*
 * Route constraint registered under the name "lang" in Program. A route value matches only when it
 * appears in the language list read from Settings through options.
 */
using System.Linq;
using IxlaVo.AspNetCore.Configurations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Middlewares
{
    /// <summary>
    /// The "lang" route constraint: only the configured languages match.
    /// </summary>
    public class LanguageRouteConstraint : IRouteConstraint
    {
        private readonly Settings _settings;

        public LanguageRouteConstraint(IOptions<Settings> settings)
        {
            _settings = settings.Value;
        }

        public bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            // GetLanguages splits the setting again on each call. With Languages "en,ru", the
            // value "ru" matches, while "de" or a missing value does not.
            return values.TryGetValue(routeKey, out var value) && _settings.GetLanguages().Contains(value?.ToString());
        }
    }
}
