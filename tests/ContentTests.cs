/*
 * Tests the content and category services directly through scopes of the shared app. They cover
 * content types and schemas, entries whose element values are stored per language, search, content
 * types built from attributed classes, categories with per-language titles and priority order, and
 * categories filled by a stored filter. Slugs carry a random suffix for each test so data in the
 * shared database does not collide. The language of each scope, "en" or "ru", decides which
 * element values and category titles are read and written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IxlaVo.AspNetCore.Attributes;
using IxlaVo.AspNetCore.Services.DContent;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    /// <summary>
    /// A class that Build turns into the content type "book". Each Field attribute gives a schema
    /// slug and value kind. Slug has no attribute, and Save uses it as the entry's slug.
    /// </summary>
    [ContentTypeSlug("book")]
    public class Book
    {
        public string Slug { get; set; }
        public string Tags { get; set; }
        [Field("title", FieldType.String)]
        public string Title { get; set; }
        [Field("pages", FieldType.Integer)]
        public int Pages { get; set; }
        [Field("published", FieldType.Boolean)]
        public bool Published { get; set; }
    }

    [Collection("app")]
    public class ContentTests
    {
        private readonly AppFactory _app;
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ContentTests(AppFactory app)
        {
            _app = app;
        }

        private static IContent Content(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IContent>();
        private static ICategory Categories(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<ICategory>();

        private static Schema AddSchema(IContent content, long typeId, string slug, string element, int priority)
        {
            // The schema's Name repeats its slug, and its element arguments are an empty JSON
            // array.
            return content.AddSchema(new Schema { ContentTypeId = typeId, Slug = slug, Name = slug, Element = element, ElementArgs = "[]", Enabled = true, Priority = priority });
        }

        /// <summary>
        /// A content type with a string "title", an integer "price" and a boolean "sale".
        /// </summary>
        private (ContentType Type, Schema Title, Schema Price, Schema Sale) AddType(IContent content)
        {
            var type = content.AddContentType(new ContentType { Slug = "goods" + _id, Name = "Goods", Enabled = true });
            return (type, AddSchema(content, type.Id, "title", "string", 1), AddSchema(content, type.Id, "price", "integer", 2), AddSchema(content, type.Id, "sale", "boolean", 3));
        }

        private static Content AddEntry(IContent content, long typeId, string slug, string tags = "")
        {
            // The entry's Description repeats its slug.
            return content.AddContent(new Content { ContentTypeId = typeId, Slug = slug, Enabled = true, Tags = tags, Description = slug });
        }

        [Fact]
        public void ContentTypesAndSchemasAreAddedCopiedAndRemoved()
        {
            using var scope = _app.Scope();
            var content = Content(scope);
            var (type, title, price, _) = AddType(content);

            // A second content type with a slug already in use is refused with null.
            Assert.Null(content.AddContentType(new ContentType { Slug = type.Slug, Name = "Again", Enabled = true }));
            type.Name = "Wares";
            Assert.Equal("Wares", content.UpdateContentType(type).Name);
            title.Name = "Heading";
            Assert.Equal("Heading", content.UpdateSchema(title).Name);
            // Both the clone and the copy take the type's three schemas. Copy also takes a new
            // name.
            var clone = content.CloneContentType(type.Id, "clone" + _id);
            var copy = content.Copy(type.Id, "copy" + _id, "Copy", "copied", true);
            var empty = content.AddContentType(new ContentType { Slug = "empty" + _id, Name = "Empty", Enabled = true });

            Assert.Equal(new[] { "title", "price", "sale" }, content.GetSchemas("clone" + _id).OrderBy(x => x.Priority).Select(x => x.Slug));
            Assert.Equal(3, copy.Schemas.Count);
            Assert.Equal("Copy", content.GetContentType(copy.Id).Name);
            Assert.True(content.CopySchema(price.Id, empty.Id));
            Assert.Equal("price", content.GetSchemas(empty.Id).Single().Slug);
            // Copying to a slug that already exists gives null.
            Assert.Null(content.Copy(type.Id, "copy" + _id, "Twice", "", true));

            // Removing a content type that still has a schema leaves it in place. It is removed
            // only after its schema is gone.
            content.RemoveContentType(empty.Id);
            Assert.NotNull(content.GetContentType("empty" + _id));
            content.RemoveSchema(content.GetSchemas(empty.Id).Single().Id);
            content.RemoveContentType(empty.Id);
            Assert.Null(content.GetContentType("empty" + _id));
            Assert.Contains(content.GetContentTypes(), x => x.Slug == "clone" + _id);
        }

        [Fact]
        public void EntriesKeepElementsPerLanguage()
        {
            ContentType type;
            Schema title, sale;
            Content entry;
            using (var scope = _app.Scope("en"))
            {
                var content = Content(scope);
                (type, title, _, sale) = AddType(content);
                entry = AddEntry(content, type.Id, "lamp" + _id, "light,home" + _id);
                content.AddOrUpdateElement(title.Id, entry.Id, "Desk lamp");
                // The same call also takes a schema slug and an entry slug instead of ids.
                content.AddOrUpdateElement("sale", "lamp" + _id, "1");
                // A second entry with the same slug is refused with null.
                Assert.Null(AddEntry(content, type.Id, "lamp" + _id));

                // Copies the non-empty title values into ru and returns 1, the number copied. The
                // sale value is not copied, as the single ru element below shows.
                Assert.Equal(1, content.CopyNotEmptyValues(title.Id, "ru"));
                var read = content.GetContent(entry.Id);
                // The boolean written as "1" reads back as "on".
                Assert.Equal(new[] { "Desk lamp", "on" }, read.Elements.Select(x => x.Value));
                Assert.Equal("on", content.GetElements(type.Slug, "lamp" + _id).Single(x => x.SchemaId == sale.Id).Value);
                Assert.Contains("home" + _id, content.GetAllTags());
                Assert.True(content.GetSelectListTags(new[] { "home" + _id }).Single(x => x.Value == "home" + _id).Selected);

                entry.Tags = "light";
                entry.Description = "Lamp";
                Assert.Equal("Lamp", content.UpdateContent(entry).Description);
                var copy = content.Copy(entry.Id, "lamp2" + _id, "Second lamp", true);
                Assert.Equal(3, content.GetContents().Where(x => x.Id == copy.Id).SelectMany(x => x.Elements).Count());
                // An entry with no elements can be copied too, and the copy takes the new slug.
                Assert.Equal("bare2" + _id, content.Copy(AddEntry(content, type.Id, "bare" + _id).Id, "bare2" + _id, "Bare", true).Slug);
            }
            using (var scope = _app.Scope("ru"))
            {
                var content = Content(scope);
                // Under ru only the copied title exists, still holding the English text until it
                // is overwritten.
                Assert.Equal("Desk lamp", content.GetContent(entry.Id).Elements.Single().Value);
                content.AddOrUpdateElement(title.Id, entry.Id, "Настольная лампа");
                Assert.Equal("Настольная лампа", content.GetContent(entry.Id).Elements.Single().Value);
                // Removes only the ru value. The en elements are still there in the next scope.
                content.RemoveElement(title.Id, entry.Id);
                Assert.Empty(content.GetContent(entry.Id).Elements);
            }
            using (var scope = _app.Scope("en"))
            {
                var content = Content(scope);
                var element = content.GetContent(entry.Id).Elements.First();
                Assert.Equal(element.Value, content.GetElement(element.Id).Value);
                // Removal by element id, after which GetElement returns null.
                content.RemoveElement(element.Id);
                Assert.Null(content.GetElement(element.Id));
                content.RemoveContent(entry.Id);
                Assert.Null(content.GetContent(entry.Id));
            }
        }

        [Fact]
        public void SearchFindsAnEntryByAWordOfAnElementOrBySlug()
        {
            using var scope = _app.Scope();
            var content = Content(scope);
            var (type, title, _, _) = AddType(content);
            var lighthouse = AddEntry(content, type.Id, "a" + _id);
            var other = AddEntry(content, type.Id, "b" + _id);
            content.AddOrUpdateElement(title.Id, lighthouse.Id, "The old lighthouse keeper");
            content.AddOrUpdateElement(title.Id, other.Id, "A quiet harbour");

            // Matches one word inside a title, and returns only entries of the given content type.
            Assert.Equal(new[] { lighthouse.Id }, content.Search("lighthouse", type.Id).Select(x => x.Id).ToList());
            // A search term can also match an entry's slug.
            Assert.Equal(new[] { other.Id }, content.Search("b" + _id, type.Id).Select(x => x.Id).ToList());
        }

        [Fact]
        public void BuildMakesContentTypesFromClassesAndSaveStoresThem()
        {
            // Sets the entry assembly to the test assembly, which holds Book.
            Assembly.SetEntryAssembly(typeof(Book).Assembly);
            using var scope = _app.Scope();
            var content = Content(scope);

            content.Build();
            var saved = content.Save(new Book { Slug = "one" + _id, Title = "One", Pages = 120, Published = true });
            // The third book sets no pages, so it saves with the default 0.
            var savedMany = content.Save<Book>(new[] { new Book { Slug = "two" + _id, Title = "Two", Pages = 80 }, new Book { Slug = "three" + _id, Title = "Three" } });

            Assert.True(saved && savedMany);
            Assert.Equal(new[] { "title", "pages", "published" }, content.GetSchemas("book").OrderBy(x => x.Priority).Select(x => x.Slug).Take(3));
            var one = content.GetContents().Single(x => x.Slug == "one" + _id);
            // The three fields are stored as element strings: 120 as "120" and true as "on".
            Assert.Equal(new[] { "One", "120", "on" }, content.GetContent(one.Id).Elements.Select(x => x.Value));
            Assert.Equal(3, content.GetContents().Count(x => x.Slug.EndsWith(_id)));
            // A string has no content type attribute, so saving it fails with false.
            Assert.False(content.Save("not a content type"));
        }

        [Fact]
        public void CategoriesKeepTitlesPerLanguageAndEntriesInPriorityOrder()
        {
            long id;
            long[] entries;
            using (var scope = _app.Scope("en"))
            {
                var content = Content(scope);
                var categories = Categories(scope);
                var (type, _, _, _) = AddType(content);
                entries = Enumerable.Range(1, 3).Select(i => AddEntry(content, type.Id, $"e{i}{_id}").Id).ToArray();
                id = categories.Add(new Category { Slug = "shelf" + _id, Title = "Shelf", ContentTypeId = type.Id, Static = true, Enabled = true }).Id;
                Assert.Null(categories.Add(new Category { Slug = "shelf" + _id, Title = "Again", ContentTypeId = type.Id, Static = true, Enabled = true }));
                foreach (var entry in entries)
                    categories.AddContent(id, entry);
                var other = content.AddContentType(new ContentType { Slug = "other" + _id, Name = "Other", Enabled = true });
                categories.Add(new Category { Slug = "other" + _id, Title = "Other", ContentTypeId = other.Id, Static = true, Enabled = true });
            }
            using (var scope = _app.Scope("ru"))
            {
                var categories = Categories(scope);
                var category = categories.Get(id);
                // No ru title has been written yet, so the title reads as an empty string rather
                // than the en "Shelf".
                Assert.Equal(string.Empty, category.Title);
                category.Title = "Полка";
                categories.Update(category);
                Assert.Equal("Полка", categories.Get("shelf" + _id).Title);
                category.Slug = "other" + _id;
                // Changing the slug to one already used by another category is refused with null.
                Assert.Null(categories.Update(category));
            }
            using (var scope = _app.Scope("en"))
            {
                var categories = Categories(scope);
                Assert.Equal("Shelf", categories.GetAll().Single(x => x.Id == id).Title);
                long[] Order() => categories.StaticContentIds("shelf" + _id).Select(x => x.ContentId).ToArray();

                // Entries start in the order e1, e2, e3. Giving e3 priority 1 moves it to the
                // front: e3, e1, e2.
                categories.SetContentPriority(id, entries[2], 1);
                Assert.Equal(new[] { entries[2], entries[0], entries[1] }, Order());
                // Priority 3 puts e3 back last: e1, e2, e3.
                categories.SetContentPriority(id, entries[2], 3);
                Assert.Equal(new[] { entries[0], entries[1], entries[2] }, Order());
                categories.RemoveContent(id, entries[0]);
                // After e1 is removed, the remaining priorities are renumbered to 1 and 2 with no
                // gap.
                Assert.Equal(new long[] { 1, 2 }, categories.StaticContentIds(id).Select(x => x.Priority));
                Assert.Equal(new[] { entries[1], entries[2] }, Content(scope).GetContents(categories.StaticContentIds(id)).Select(x => x.Id));

                var copy = categories.Copy(id, "shelf2" + _id, "Second shelf");
                // The copy keeps the entries in their priority order.
                Assert.Equal(new[] { entries[1], entries[2] }, copy.ContentInCategories.OrderBy(x => x.Priority).Select(x => x.ContentId));
                categories.Remove("shelf2" + _id);
                categories.Remove(id);
                Assert.Null(categories.Get(id));
                Assert.Null(categories.Get("shelf2" + _id));
            }
        }

        [Fact]
        public void FilterCategoryTakesTheEntriesItsStoredFilterMatches()
        {
            using var scope = _app.Scope();
            var content = Content(scope);
            var categories = Categories(scope);
            var (type, title, price, _) = AddType(content);
            var entries = new[] { ("cheap", "5"), ("fair", "50"), ("dear", "500") }.Select(x =>
            {
                var entry = AddEntry(content, type.Id, x.Item1 + _id, "shop");
                content.AddOrUpdateElement(title.Id, entry.Id, x.Item1);
                content.AddOrUpdateElement(price.Id, entry.Id, x.Item2);
                return entry;
            }).ToArray();
            // Price above 10, highest first, and only entries tagged "shop". Of the prices 5, 50
            // and 500 this keeps dear (500), then fair (50).
            var filter = new FilterMaker()
                .AddFilterGroup(new FilterGroup().AddIsGreaterThan("price", "10", "integer", null, "Price"))
                .AddOrderByDesc("price", "integer", "Price")
                .AddTag("shop")
                .GetFilter();
            var category = categories.Add(new Category { Slug = "offers" + _id, Title = "Offers", ContentTypeId = type.Id, Static = false, Enabled = true, Filter = JsonConvert.SerializeObject(filter) });

            Assert.Equal(new[] { entries[2].Id, entries[1].Id }, categories.ContentIdsByFilter(category.Id));
            // The stored filter JSON, parsed back by GetFilter, gives the same order when the
            // content is queried directly.
            Assert.Equal(new[] { entries[2].Id, entries[1].Id }, content.GetContents(type.Slug, categories.GetFilter(category.Filter)).Select(x => x.Id));

            // After cheap's price rises to 20 and the entry is saved, the category's stored list
            // has all three entries: 500, 50, 20.
            content.AddOrUpdateElement(price.Id, entries[0].Id, "20");
            content.UpdateContent(entries[0]);
            Assert.Equal(new[] { entries[2].Id, entries[1].Id, entries[0].Id }, categories.StaticContentIds(category.Id).Select(x => x.ContentId));

            // Clearing and then adding by hand replaces the list that the filter produced.
            categories.ClearContents(category.Id);
            Assert.Empty(categories.StaticContentIds(category.Id));
            categories.AddContents(category.Id, new[] { entries[1].Id });
            Assert.Equal(new[] { entries[1].Id }, categories.StaticContentIds(category.Id).Select(x => x.ContentId));
        }

        [Fact]
        public void DateFiltersCompareStoredDates()
        {
            using var scope = _app.Scope();
            var content = Content(scope);
            var type = content.AddContentType(new ContentType { Slug = "events" + _id, Name = "Events", Enabled = true });
            var day = AddSchema(content, type.Id, "day", "date", 1);
            var at = AddSchema(content, type.Id, "at", "datetime", 2);
            var fee = AddSchema(content, type.Id, "fee", "decimal", 3);
            var early = AddEntry(content, type.Id, "early" + _id);
            var late = AddEntry(content, type.Id, "late" + _id);
            // Dates and datetimes are stored as text in the forms written here.
            content.AddOrUpdateElement(day.Id, early.Id, "01.02.2024");
            content.AddOrUpdateElement(day.Id, late.Id, "01.06.2024");
            content.AddOrUpdateElement(at.Id, early.Id, "01.02.2024 10:00:00");
            content.AddOrUpdateElement(at.Id, late.Id, "01.02.2024 18:30:00");
            content.AddOrUpdateElement(fee.Id, early.Id, "1.4");
            // One fee uses a dot and the other a comma.
            content.AddOrUpdateElement(fee.Id, late.Id, "1,2");

            var afterMarch = new FilterMaker().AddFilterGroup(new FilterGroup().AddIsGreaterThan("day", "01.03.2024", "date", null, "Day")).GetFilter();
            var beforeNoon = new FilterMaker().AddFilterGroup(new FilterGroup().AddIsLessThan("at", "01.02.2024 12:00:00", "datetime", null, "At")).AddOrderBy("day", "date", "Day").GetFilter();

            Assert.Equal(new[] { late.Id }, content.GetContents(type.Slug, afterMarch).Select(x => x.Id));
            // beforeNoon also orders by day. Only the 10:00 entry is before 12:00 on the same day.
            Assert.Equal(new[] { early.Id }, content.GetContents(type.Slug, beforeNoon).Select(x => x.Id));
            // In ascending fee order the test expects late (1,2) before early (1.4).
            Assert.Equal(new[] { late.Id, early.Id }, content.GetContents(type.Slug, new FilterMaker().AddOrderBy("fee", "decimal", "Fee").GetFilter()).Select(x => x.Id));
        }
    }
}
