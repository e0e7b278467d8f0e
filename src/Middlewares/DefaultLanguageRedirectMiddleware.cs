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


        public async Task Invoke(HttpContext httpContext) {
            var path = httpContext.Request.Path.ToString().ToLower();

            if(path.Length > 2  ) {
                if(path.EndsWith("/"+_settings.DefaultLanguage) || 
                   path.EndsWith("/"+_settings.DefaultLanguage+"/") ) {
                        httpContext.Response.Redirect("/", permanent: true);

                } else if( path.StartsWith("/"+_settings.DefaultLanguage+"/") ) {
                    var regex  = new Regex("/"+_settings.DefaultLanguage+"/(.+)");
                    var result = regex.Match(path).Groups[1].Value;

                    httpContext.Response.Redirect("/"+result, permanent: true);

                } else {
                   await _nextDelegate.Invoke(httpContext);
                }

            } else {
                await _nextDelegate.Invoke(httpContext);
            }
        }
    }
}
