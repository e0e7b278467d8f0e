using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.Gallery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace IxlaVo.AspNetCore.Api
{
    [Route("{lang:lang}/api/[controller]", Order = 1003)]
    [Route("api/[controller]", Order = 1004)]
    [ApiController]
    public class GalleryController : ControllerBase
    {
        public readonly IGallery _gallery;

        public GalleryController(IGallery gallery)
        {
            _gallery = gallery;

        }

        [HttpGet()]
        public IActionResult Get(string search = "", int page = 1, int pagelen = 10)
        {
            // Search is a case-sensitive substring match on slug or description. The total counts
            // the images that it matches, so "more" is relative to them.
            var found = string.IsNullOrEmpty(search) ? _gallery.GetAllImages()
                : _gallery.GetAllImages().Where(x => x.Slug.Contains(search) || (x.Description != null && x.Description.Contains(search)));
            int total = found.Count();
            // Paging is 1-based: page 2 with pagelen 10 skips 10.
            var items = found.OrderBy(x => x.Slug).Skip((page - 1) * pagelen).Take(pagelen);
            return new ObjectResult(new
            {
                items = items.Select(s => new { url = s.Slug, name = string.IsNullOrEmpty(s.Description) ? s.Slug : s.Description }),
                more = ((page - 1) * pagelen) + pagelen < total
            });

        }
    }
}
