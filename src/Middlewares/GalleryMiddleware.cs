/*
 * Serves image files from the web root for requests whose path contains the configured gallery
 * path, and passes all other requests down the pipeline. InvokeAsync sends paths ending in
 * slug/{slug} to SlugRequest, which finds the file name through a scoped IGallery and rewrites the
 * segments before handing off to ImageRequest. ImageRequest checks the extension, picks a
 * width-specific subfolder through BasePath, and sets content type and caching headers with an
 * MD5-based ETag. It answers 304 on a matching If-None-Match and otherwise streams the file.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Hosting;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using IxlaVo.AspNetCore.Services.Gallery;

namespace IxlaVo.AspNetCore.Middlewares
{
    public class GalleryMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IWebHostEnvironment _env;
        private readonly Gallery _settings;
        /// <summary>
        /// The middleware is constructed once, so IGallery is resolved from a fresh scope on each
        /// slug request instead of being injected here.
        /// </summary>
        private IServiceScopeFactory _serviceScopeFactory;

        public GalleryMiddleware(RequestDelegate next, IWebHostEnvironment env, IOptions<Gallery> options, IServiceScopeFactory serviceScopeFactory)
        {
            _next = next;
            _env = env;
            _settings = options.Value;
            _serviceScopeFactory = serviceScopeFactory;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Matching is a case-insensitive substring test anywhere in the path, not a prefix
            // check.
            if (context.Request.Path.Value.ToLower().Contains(_settings.Path.ToLower()))
            {
                // Example: /gallery/slug/sunset splits into "", gallery, slug, sunset; the
                // second-to-last segment is slug, so the request takes the slug route.
                var slugParts = context.Request.Path.Value.Split('/');
                if (slugParts.Length > 1 && slugParts.ElementAt(slugParts.Length - 2) == "slug")
                {
                    await SlugRequest(context, slugParts);
                }
                else
                {
                    await ImageRequest(context, slugParts);
                }
            }
            else
            {
                await _next.Invoke(context);
            }
        }

        private async Task SlugRequest(HttpContext context, string[] parts)
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                var image = scope.ServiceProvider.GetService<IGallery>().GetAllImages()
                    .FirstOrDefault(x => x.Slug == parts.Last());
                if (image != null)
                {
                    // Drops the slug segment and puts the file name last: "", gallery, slug,
                    // sunset becomes "", gallery, sunset.jpg when the image's FileName is
                    // sunset.jpg.
                    var resultParts = new string[parts.Length - 1];
                    for (var i = 0; i < parts.Length - 2; i++)
                    {
                        resultParts[i] = parts[i];
                    }
                    resultParts[parts.Length - 2] = image.FileName;
                    await ImageRequest(context, resultParts);
                }
                else
                {
                    await _next.Invoke(context);
                }
            }
        }

        private async Task ImageRequest(HttpContext context, string[] parts)
        {
            var isImage = false;
            var imageExtension = "";
            var extensions = _settings.Extensions.Split(' ');
            foreach (var extension in extensions)
            {
                // A request counts as an image only if it has at least three segments and its
                // lowercased last segment ends in "." plus one of the space-separated configured
                // extensions; the last matching extension wins.
                if ((parts.Count() > 2 && parts.Last().ToLower().EndsWith($".{extension}")))
                {
                    isImage = true;
                    imageExtension = extension;
                }
            }
            if (isImage)
            {
                var basePath = _settings.Path;
                var width = 0;
                // A w query value takes precedence: if it is present but not an integer, the _w
                // cookie is not consulted and the default path is kept.
                if (context.Request.Query.TryGetValue("w", out StringValues s))
                {
                    if (int.TryParse(s.ElementAt(0), out int n))
                    {
                        basePath = BasePath(n);
                        width = n;
                    }
                }
                else
                {
                    if (context.Request.Cookies != null && 
                        context.Request.Cookies.TryGetValue("_w", out string cs) && 
                        int.TryParse(cs, out int n))
                    {
                        basePath = BasePath(n);
                        width = n;
                    }
                }
                var noCache = context.Request.Query.TryGetValue("nocache", out _);
                // Only the last segment is used as the file name; if the width folder lacks the
                // file, the base gallery folder is tried.
                var file = _env.WebRootFileProvider.GetFileInfo($"{basePath}/{parts.Last()}");
                if (!file.Exists)
                {
                    file = _env.WebRootFileProvider.GetFileInfo($"{_settings.Path}/{parts.Last()}");
                }
                if (file.Exists)
                {
                    // The key joins request path, chosen width and file size, e.g.
                    // /gallery/a.png/640/2048, so a new width or size changes the tag while an
                    // edit that keeps the size does not.
                    var eTagKey = string.Format("{0}/{1}/{2}", context.Request.Path, width, file.Length);
                    var eTagData = Encoding.UTF8.GetBytes(eTagKey);
                    var eTagValue = GenerateETag(eTagData);

                    if (imageExtension == "svg")
                    {
                        context.Response.ContentType = "image/svg+xml";
                    }
                    else
                    {
                        context.Response.ContentType = $"image/{imageExtension}";
                    }
                    context.Response.Headers.Add("accept-ranges", new StringValues("bytes"));
                    context.Response.Headers.Add("content-length", new StringValues($"{file.Length}"));
                    if (!noCache)
                    {
                        context.Response.Headers.Add("cache-control", new StringValues("public,max-age=31536000"));
                        context.Response.Headers.Add("expires", new StringValues(HeaderDateString(DateTime.Now.AddDays(365))));
                    }
                    else
                    {
                        context.Response.Headers.Add("cache-control", new StringValues("must-revalidate"));
                    }

                    // The header is compared verbatim with the unquoted tag; on a match a 304 goes
                    // out with the headers set above but no body.
                    if (context.Request.Headers.Keys.Contains("If-None-Match"))
                    {
                        if (context.Request.Headers["If-None-Match"].ToString() == eTagValue)
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.NotModified;
                            return;
                        }
                    }

                    if (!noCache)
                    {
                        context.Response.Headers.Add("last-modified", new StringValues(HeaderDateString(file.LastModified.UtcDateTime)));
                        context.Response.Headers.Add("ETag", eTagValue);
                    }
                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                    await context.Response.SendFileAsync(file);
                }
                else
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            else
            {
                await _next.Invoke(context);
            }
        }

        private string BasePath(int w)
        {
            string basePath = _settings.Path;
            // Non-numeric folder names map to int.MaxValue so they sort last and are never chosen;
            // the smallest numeric folder at or above the width wins. Folders 320, 640, 1280 and
            // thumbs with w 500 give Path/640, while w 2000 leaves Path unchanged.
            var collections = _env.WebRootFileProvider.GetDirectoryContents(_settings.Path)
                .Where(x => x.IsDirectory)
                .Select(s => int.TryParse(s.Name, out var n) ? n : int.MaxValue)
                .Where(n => n >= w)
                .OrderBy(o => o);
            if (collections.Count() > 0 && collections.ElementAt(0) != int.MaxValue)
            {
                basePath += string.Format("/{0}", collections.ElementAt(0));
            }
            return basePath;
        }

        private string HeaderDateString(DateTime date)
        {
            // Builds an HTTP date in GMT from the UTC value, using the first three letters of the
            // English day name and the month abbreviation at index Month-1.
            var utcDate = date.ToUniversalTime();
            var months = "Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec";
            return string.Format("{0}, {1} {2} {3} {4}:{5}:{6} GMT",
                utcDate.DayOfWeek.ToString().Substring(0, 3),
                utcDate.Day.CalendarPresentation(),
                months.Split(' ').ElementAt(utcDate.Month - 1),
                utcDate.Year,
                utcDate.Hour.CalendarPresentation(),
                utcDate.Minute.CalendarPresentation(),
                utcDate.Second.CalendarPresentation());
        }

        private string GenerateETag(byte[] data)
        {
            string hex = string.Empty;
            using (MD5 md5 = MD5.Create())
            {
                // The hash comes out as 32 uppercase hex characters once BitConverter's dashes are
                // removed.
                hex = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
            }

            return hex;
        }
    }
}
