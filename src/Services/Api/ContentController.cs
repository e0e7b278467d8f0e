using IxlaVo.AspNetCore.Api;
using IxlaVo.AspNetCore.Thread;
using Microsoft.AspNetCore.Mvc;

namespace IxlaVo.AspNetCore.Services.Api
{
    /// <summary>
    /// Order puts the language-prefixed route first; the plain route serves requests without a
    /// language.
    /// </summary>
    [Route("{lang:lang}/api/[controller]", Order = 1001)]
    [Route("api/[controller]", Order = 1002)]
    [ApiController]
    public class ContentController : ControllerBase
    {
        private readonly IContentApi _api;

        public ContentController(IContentApi api)
        {
            _api = api;
        }

        /// <summary>
        /// Lists all categories; the schema flag and the offset/count window are passed on
        /// unchanged.
        /// </summary>
        [HttpGet]
        public ActionResult Get(
            [FromQuery] bool schema = false,
            [FromQuery] int offset = 0,
            [FromQuery] int count = 10)
        {
            return new ObjectResult(_api.AllCategories(schema, offset, count));
        }

        [HttpGet("{category}")]
        public ActionResult Get(
            [FromRoute] string category,
            [FromQuery] bool schema = false,
            [FromQuery] int offset = 0,
            [FromQuery] int count = 10,
            [FromQuery] string includes = null,  // Какие вложенные элементы включить, * - все
            [FromQuery] string offsets = null, // какие смещения использовать, 0 посылается если отсутсвует
            [FromQuery] string counts = null   // Какое количество вложенных элементов отображать, 10 по умочанию. -1 - все
            )
        {
            // includes, offsets and counts are parallel lists parsed by CreateLimits. Per the
            // inline notes, a missing offset means 0, a missing count means 10, -1 returns every
            // nested item, and "*" includes all.
            return new ObjectResult(_api.Category(category, schema, offset, count, _api.CreateLimits(includes, offsets, counts)));
        }

        [HttpGet("{category}/{element}")]
        public ActionResult Get(
            [FromRoute] string category,
            [FromRoute] string element, // id or name
            [FromQuery] string includes = null,  // Какие вложенные элементы включить, * - все
            [FromQuery] string offsets = null, // какие смещения использовать, 0 посылается если отсутсвует
            [FromQuery] string counts = null   // Какое количество вложенных элементов отображать, 10 по умочанию. -1 - все
            )
        {
            // The element may be given by id or by name.
            return new ObjectResult(_api.Content(category, element, _api.CreateLimits(includes, offsets, counts)));
        }

        [HttpGet("{category}/{element}/{value}")]
        public ActionResult Get(
            [FromRoute] string category,
            [FromRoute] string element,
            [FromRoute] string value,
            [FromQuery] string includes = null,  // Какие вложенные элементы включить, * - все
            [FromQuery] string offsets = null, // какие смещения использовать, 0 посылается если отсутсвует
            [FromQuery] string counts = null   // Какое количество вложенных элементов отображать, 10 по умочанию. -1 - все
            )
        {
            // Returns one value of an element with the same nested-item limits.
            return new ObjectResult(_api.Element(category, element, value, _api.CreateLimits(includes, offsets, counts)));
        }
    }
}
