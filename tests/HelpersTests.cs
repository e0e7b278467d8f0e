/*
 * Unit tests for the helper extensions, with no host involved. They cover localized value lists,
 * element and category lookups on API content, mapping stored content to API models, building a
 * pivot DataTable, and AsType, which fills a class's Field-attributed properties from content
 * elements.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaVo.AspNetCore.Attributes;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.DContent;
using Xunit;
using ApiContent = IxlaVo.AspNetCore.Api.Models.Content;
using ApiElement = IxlaVo.AspNetCore.Api.Models.Element;

namespace IxlaVo.AspNetCore.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void LocalizedValuesAreMadeSetAndRead()
        {
            // New stores the value under the given language and an empty string for each other
            // listed language. Set fills a listed language and appends an unlisted one such as
            // "fr".
            var titles = "Home".New("en", new[] { "en", "ru" });
            var set = titles.Set("Главная", "ru").Set("Accueil", "fr");

            // titles still holds an empty "ru" after Set, so Set returns a new list and leaves
            // titles as it was.
            Assert.Equal(new[] { ("en", "Home"), ("ru", "") }, titles.Object.Select(x => (x.Lang, x.Value)));
            Assert.Equal(new[] { "Home", "Главная", "Accueil" }, new[] { "en", "ru", "fr" }.Select(x => set.Get(x)));
            // Get returns an empty string, not null, for a missing language and for a null list.
            Assert.Equal(string.Empty, set.Get("de"));
            Assert.Equal(string.Empty, LocalizedValueHelper.Get(null, "en"));
        }

        [Fact]
        public void ApiContentHelpersPickElementsAndCategories()
        {
            var nested = new List<ApiContent> { new ApiContent { Slug = "inner" } };
            var content = new ApiContent
            {
                Elements = new List<ApiElement>
                {
                    new ApiElement { Slug = "title", Type = "string", Value = "Hi" },
                    new ApiElement { Slug = "more", Type = "category", Value = "news", Contents = nested }
                }
            };

            Assert.Equal("Hi", content.GetElement("title").Value);
            // The slug list is split on commas and trimmed. Each missing slug gives a null in its
            // place, so the results keep the order of the request.
            Assert.Equal(new[] { "more", null, "title" }, content.GetElements("more, none,title").Select(x => x?.Slug));
            // Content without an element list returns null, not an empty list.
            Assert.Null(new ApiContent().GetElements("title"));
            // GetCategory turns a category element into a category whose Slug is the element's
            // Value and whose Contents are carried over. A non-category element gives null.
            Assert.Equal(("news", nested), (content.GetElement("more").GetCategory().Slug, content.GetElement("more").GetCategory().Contents));
            Assert.Null(content.GetElement("title").GetCategory());
            Assert.Equal(new[] { "news" }, content.Elements.GetCategories().Select(x => x.Slug));
        }

        [Fact]
        public void StoredContentsBecomeApiContents()
        {
            var stored = new Content
            {
                Slug = "lamp",
                Tags = "home",
                ContentType = new ContentType { Slug = "goods" },
                Elements = new List<Element> { new Element { Value = "Lamp", Schema = new Schema { Slug = "title", Element = "string" } } }
            };

            // The mapping takes the API Type from ContentType.Slug, and each element's Slug and
            // Type from its Schema.
            var api = new[] { stored }.GetApiContents().Single();

            Assert.Equal(("lamp", "goods", "home"), (api.Slug, api.Type, api.Tags));
            Assert.Equal(("title", "string", "Lamp"), (api.Elements[0].Slug, api.Elements[0].Type, api.Elements[0].Value));
        }

        [Fact]
        public void PivotTableHasARowPerKeyAndAColumnPerValue()
        {
            var sales = new[] { ("north", "jan", 1), ("north", "feb", 2), ("south", "jan", 3), ("north", "jan", 4) }
                .Select(x => new Sale { Region = x.Item1, Month = x.Item2, Amount = x.Item3 });

            // The arguments are the column selector, the row selector and an aggregate. The first
            // column is named after the row property. Months become columns in first-seen order,
            // jan then feb. Trace: north/jan sums 1 + 4 = 5. South has no feb sale, so its cell is
            // "0". Cells are stored as strings.
            var table = sales.ToPivotTable(x => x.Month, x => x.Region, x => x.Sum(s => s.Amount));

            Assert.Equal(new[] { "Region", "jan", "feb" }, table.Columns.Cast<System.Data.DataColumn>().Select(x => x.ColumnName));
            Assert.Equal(new object[] { "north", "5", "2" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "south", "3", "0" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void AsTypeFillsFieldPropertiesFromElements()
        {
            var content = new Content
            {
                Elements = new[] { ("Name", "string", "An-2"), ("seats", "integer", "12"), ("biplane", "boolean", "on") }
                    .Select(x => new Element { Value = x.Item3, Schema = new Schema { Slug = x.Item1, Element = x.Item2 } }).ToList()
            };

            // Attribute names and element slugs differ only in case ("name" and "Name", "Seats"
            // and "seats"), and they still match. "12" becomes the int 12, and "on" becomes true.
            // Maiden has no element, so it stays null.
            var plane = content.AsType<Plane>();

            Assert.Equal(("An-2", 12, true, null), (plane.Name, plane.Seats, plane.Biplane, plane.Maiden));
        }

        public class Plane
        {
            [Field("name", FieldType.String)]
            public string Name { get; set; }
            [Field("Seats", FieldType.Integer)]
            public int Seats { get; set; }
            [Field("biplane", FieldType.Boolean)]
            public bool Biplane { get; set; }
            [Field("maiden", FieldType.Date)]
            public string Maiden { get; set; }
        }

        public class Sale
        {
            public string Region { get; set; }
            public string Month { get; set; }
            public int Amount { get; set; }
        }
    }
}
