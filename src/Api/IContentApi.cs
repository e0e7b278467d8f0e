/*
 * Declares the content API that ApiContentManager implements: paged categories, and one category,
 * content or element looked up by slugs. It also covers content counts per category, and turning
 * comma-separated query values into Limit lists for nested categories.
 */
using IxlaVo.AspNetCore.Api.Models;
using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Api
{
    public interface IContentApi
    {
        IList<Category> AllCategories(bool includeSchema, int offset = 0, int count = 10);

        Category Category(string slug, bool includeSchema, int offset = 0, int count = 10, IEnumerable<Limit> sublimits = null);

        Content Content(string categorySlug, string slug, IEnumerable<Limit> sublimits = null);

        Element Element(string categorySlug, string contentSlug, string slug, IEnumerable<Limit> sublimits = null);

        /// <summary>
        /// Check how many elements are on specific categories
        /// </summary>
        IEnumerable<KeyValuePair<string, long>> Totals(IEnumerable<string> categories);

        IEnumerable<Limit> CreateLimits(string includes, string offsets = "", string counts = "");
    }
}
