/*
 * Renders a custom simg tag as an img element. src holds a configured placeholder, and the real
 * image goes into data-srcset or data-src. The class list is led by "lazy". A srcset is looked up
 * through the images service by the tilde-stripped path. An authenticated request with img=clean
 * removes the stored entry first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Services.Images;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Razor.TagHelpers {
    [HtmlTargetElement("simg", TagStructure = TagStructure.Unspecified)]
    public class SImageTagHelper : TagHelper {
        private readonly IImages                  _images;
        private readonly SiteImagesConfiguration  _config;
        /// <summary>
        /// These are the attributes the helper writes itself. Any other attribute on the tag is
        /// copied through unchanged. The property builds a new array on each access.
        /// </summary>
        static private string[] _managedAttributes => new string[] { "src", "data-src", "srcset", "data-srcset", "class", "alt" };

        public SImageTagHelper(IImages images, IOptions<SiteImagesConfiguration> config) {
            _images = images;
            _config = config.Value ;
        }

        [HtmlAttributeName("src")]         public string      Src    { get; set; }
        [HtmlAttributeName("alt")]         public string      Alt    { get; set; }
        [HtmlAttributeName("width")]       public int         Width  { get; set; }
        [HtmlAttributeName("height")]      public int         Height { get; set; }
        [HtmlAttributeName("class")]       public string      Class  { get; set; }
        [ViewContext] public ViewContext ViewContext { get; set; }

        public override async Task ProcessAsync(TagHelperContext context,
                                                TagHelperOutput output ) {
            // Defaults
            if (Class == null) Class = ""; if (Width == 0) Width = 1; if (Height == 0) Height = 1;

            var path = Src.Replace("~", "");

            IList<TagHelperAttribute> extraAttrs = context.AllAttributes
                .Where(x => !_managedAttributes.Contains(x.Name))
                .ToList();

            output.Content.Clear();
            output.TagName = "img";

            foreach (var a in extraAttrs) output.Attributes.Add( a );
            output.Attributes.Add("alt", Alt);

            // Any "lazy" text in the given class is removed before one is prefixed. So "big" gives
            // "lazy big", and an empty class gives just "lazy".
            output.Attributes.Add("class", ("lazy "+ Class.Replace("lazy", "")).Trim() );

            output.Attributes.Add("src", _config.Placeholder );
            var siteImage = _images.Get( path );

            // Clearing the entry makes the output fall back to data-src with the plain path.
            if (ViewContext.HttpContext.Request.Query["img"] == "clean" && ViewContext.HttpContext.User.Identity?.IsAuthenticated == true) {
                await _images.Remove( path );
                siteImage = null;
            }

            if(siteImage != null && !string.IsNullOrEmpty( siteImage.ImgSrcSet ) ) {
                output.Attributes.Add("data-srcset", siteImage.ImgSrcSet); 
            } else {
                output.Attributes.Add("data-src", path );
            }
        }

    }
}
