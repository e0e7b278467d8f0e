/*
 * Redirects requests whose path begins with the configured default language segment to the same
 * path without it. For example, "/en/about" goes to "/about" when the default is "en". All other
 * requests pass to the next middleware. Matching uses a lowercased copy of the path.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Configurations;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Middlewares {
    public class DefaultLanguageRedirectMiddleware {
        private RequestDelegate _nextDelegate;
        private IServiceProvider _serviceProvider;
        private readonly Settings _settings;

        public DefaultLanguageRedirectMiddleware(RequestDelegate nextDelegate, 
                                                 IServiceProvider serviceProvider,
                                                 IOptions<Settings> settings) {
           _nextDelegate    = nextDelegate;
           _serviceProvider = serviceProvider;
           _settings = settings.Value;
       }


        /// <summary>
        /// A redirecting request ends here without calling the next delegate. Paths of two
        /// characters or fewer, such as "/" or "/x", always continue down the pipeline.
        /// </summary>
        public async Task Invoke(HttpContext httpContext) {
            var path = httpContext.Request.Path.ToString().ToLower();

            if(path.Length > 2  ) {
                if(path == "/"+_settings.DefaultLanguage || 
                   path == "/"+_settings.DefaultLanguage+"/" ) {
                        httpContext.Response.Redirect("/", permanent: true);

                } else if( path.StartsWith("/"+_settings.DefaultLanguage+"/") ) {
                    var regex  = new Regex("/"+_settings.DefaultLanguage+"/(.+)", RegexOptions.IgnoreCase);
                    // The regex runs on the path as sent, with IgnoreCase, so the remainder keeps
                    // its original casing. TrimStart drops any extra slashes: "/en//a" yields "a"
                    // and redirects to "/a".
                    var result = regex.Match(httpContext.Request.Path.ToString()).Groups[1].Value.TrimStart('/');

                    httpContext.Response.Redirect("/"+result+httpContext.Request.QueryString, permanent: true);

                } else {
                   await _nextDelegate.Invoke(httpContext);
                }

            } else {
                await _nextDelegate.Invoke(httpContext);
            }
        }
    }
}
