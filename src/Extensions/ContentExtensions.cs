/*
 * Converts stored content and API element records into API-facing models. Elements whose type is
 * exactly "category" become Category objects, with the element's value as slug and its contents
 * kept. Stored content items are mapped to API content, where each element's slug and type come
 * from its schema.
 */
using IxlaVo.AspNetCore.Api.Models;
using System.Collections.Generic;
using System.Linq;

namespace IxlaVo.AspNetCore.Extensions
{
    public static class ContentExtensions
    {
        public static Category GetCategory(this Api.Models.Element categoryElement)
        {
            if (categoryElement.Type == "category")
            {
                return new Category
                {
                    Contents = categoryElement.Contents,
                    Slug = categoryElement.Value
                };
            }
            // Any other type, including a differently cased "Category", gives null, so callers
            // must check the result.
            return null;
        }
        public static IEnumerable<Category> GetCategories(this IEnumerable<Api.Models.Element> categoryElements)
        {
            var categories = new List<Category>();
            foreach (var element in categoryElements)
            {
                // Non-category elements are skipped, so an input with none yields an empty list
                // rather than null.
                if (element.Type == "category")
                {
                    categories.Add(new Category
                    {
                        Contents = element.Contents,
                        Slug = element.Value
                    });
                }
            }
            return categories;
        }

        public static IEnumerable<Content> GetApiContents(this IEnumerable<Services.DContent.Content> items)
        {
            // The projection is deferred: it runs only when the result is enumerated, so
            // ContentType, Elements and each Schema must be non-null by then.
            return items.Select(s => new Content
            {
                Slug = s.Slug,
                Description = s.Description,
                Tags = s.Tags,
                Type = s.ContentType.Slug,
                Elements = s.Elements.Select(a => new Api.Models.Element
                {
                    Slug = a.Schema.Slug,
                    Type = a.Schema.Element,
                    Value = a.Value
                }).ToList()
            });
        }
    }
}
