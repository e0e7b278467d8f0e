/*
 * Tests the JSON content API under /api/content and the language prefix in the path, using the
 * shared app's in-memory client. Every test instance adds a random eight-character suffix to its
 * category and entry slugs, so data seeded by different tests in the same database does not
 * collide. The language decides which element values are written and returned: "en" is the default
 * and has no prefix, and "ru" comes from a "/ru" prefix or a "ru" scope.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Api;
using IxlaVo.AspNetCore.Services.DContent;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    [Collection("app")]
    public class ContentApiTests
    {
        private readonly AppFactory _app;
        /// <summary>
        /// The first eight hex digits of a new GUID, which make this instance's slugs unique.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ContentApiTests(AppFactory app)
        {
            _app = app;
            // xUnit makes a new instance for each test, so each test seeds and reads its own
            // categories.
            Seed();
        }

        private string News => "news" + _id;
        private string Sub => "sub" + _id;

        /// <summary>
        /// Category news holds entries a and b; a's "more" element names category sub, which
        /// holds s1 and s2. Titles are stored in en and ru.
        /// </summary>
        private void Seed()
        {
            Schema title, more;
            long[] ids;
            using (var scope = _app.Scope("en"))
            {
                var content = scope.ServiceProvider.GetRequiredService<IContent>();
                var category = scope.ServiceProvider.GetRequiredService<ICategory>();
                var type = content.AddContentType(new ContentType { Slug = "article" + _id, Name = "Article", Enabled = true });
                title = content.AddSchema(new Schema { ContentTypeId = type.Id, Slug = "title", Name = "Title", Element = "string", ElementArgs = "[]", Enabled = true, Priority = 1 });
                more = content.AddSchema(new Schema { ContentTypeId = type.Id, Slug = "more", Name = "More", Element = "category", ElementArgs = "[]", Enabled = true, Priority = 2 });
                var news = category.Add(new Category { Slug = News, Title = "News", ContentTypeId = type.Id, Static = true, Enabled = true });
                var sub = category.Add(new Category { Slug = Sub, Title = "Sub", ContentTypeId = type.Id, Static = true, Enabled = true });
                // The ids keep the order a, b, s1, s2, which the indexes below rely on.
                ids = new[] { "a", "b", "s1", "s2" }.Select(slug => content.AddContent(new Content { ContentTypeId = type.Id, Slug = slug + _id, Enabled = true, Tags = "" }).Id).ToArray();
                category.AddContent(news.Id, ids[0]);
                category.AddContent(news.Id, ids[1]);
                category.AddContent(sub.Id, ids[2]);
                category.AddContent(sub.Id, ids[3]);
                foreach (var id in ids)
                    content.AddOrUpdateElement(title.Id, id, "Title " + id);
                // The "more" element of a holds the slug of category sub. With includes, the API
                // nests sub's entries under that element.
                content.AddOrUpdateElement(more.Id, ids[0], Sub);
            }
            using (var scope = _app.Scope("ru"))
            {
                var content = scope.ServiceProvider.GetRequiredService<IContent>();
                foreach (var id in ids)
                    content.AddOrUpdateElement(title.Id, id, "Заголовок " + id);
                // Elements are stored per language, so "more" is also written in ru for the
                // requests under /ru to find it.
                content.AddOrUpdateElement(more.Id, ids[0], Sub);
            }
        }

        private async Task<JsonElement> GetJson(string url)
        {
            // Checks the status before parsing, so a failing request reports its status code
            // rather than a JSON error.
            var response = await _app.CreateClient().GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private static string Value(JsonElement content, string slug)
        {
            // First throws if the entry has no element with that slug.
            return content.GetProperty("elements").EnumerateArray().First(x => x.GetProperty("slug").GetString() == slug).GetProperty("value").GetString();
        }

        [Fact]
        public async Task CategoryListHasTitlesAndSchemas()
        {
            // count=100000 keeps this test's category in the list, however many categories other
            // tests have added. schema=true adds each content type's schemas.
            var list = await GetJson("/api/content?schema=true&count=100000");

            var news = list.EnumerateArray().Single(x => x.GetProperty("slug").GetString() == News);
            Assert.Equal("News", news.GetProperty("title").GetString());
            // The schemas come in priority order: title is 1 and more is 2.
            Assert.Equal(new[] { "title", "more" }, news.GetProperty("contentType").GetProperty("schemas").EnumerateArray().Select(x => x.GetProperty("slug").GetString()));
        }

        [Fact]
        public async Task CategoryWithIncludesNestsEntriesOfTheIncludedCategory()
        {
            // Names sub in includes, so a's "more" element gets sub's entries. The ru prefix makes
            // the nested titles come back in Russian.
            var category = await GetJson($"/ru/api/content/{News}?includes={Sub}");

            var entries = category.GetProperty("contents").EnumerateArray().ToList();
            Assert.Equal(new[] { "a" + _id, "b" + _id }, entries.Select(x => x.GetProperty("slug").GetString()));
            var more = entries[0].GetProperty("elements").EnumerateArray().Single(x => x.GetProperty("slug").GetString() == "more");
            var nested = more.GetProperty("contents").EnumerateArray().ToList();
            Assert.Equal(new[] { "s1" + _id, "s2" + _id }, nested.Select(x => x.GetProperty("slug").GetString()));
            Assert.StartsWith("Заголовок ", Value(nested[1], "title"));
        }

        [Fact]
        public async Task CategoryWithoutIncludesLeavesNestedEntriesOut()
        {
            var category = await GetJson($"/api/content/{News}");

            var a = category.GetProperty("contents")[0];
            var more = a.GetProperty("elements").EnumerateArray().Single(x => x.GetProperty("slug").GetString() == "more");
            // Without includes, "contents" is still present but empty.
            Assert.Equal(0, more.GetProperty("contents").GetArrayLength());
        }

        [Fact]
        public async Task EntryIsReadByCategoryAndSlug()
        {
            var entry = await GetJson($"/api/content/{News}/b{_id}");

            Assert.Equal("b" + _id, entry.GetProperty("slug").GetString());
            Assert.StartsWith("Title ", Value(entry, "title"));
        }

        [Fact]
        public async Task ElementIsReadByCategoryEntryAndSlug()
        {
            var element = await GetJson($"/api/content/{News}/a{_id}/more");

            // The element reports the schema's element kind as its type.
            Assert.Equal(Sub, element.GetProperty("value").GetString());
            Assert.Equal("category", element.GetProperty("type").GetString());
        }

        [Fact]
        public void TotalsCountEntriesPerCategory()
        {
            using var scope = _app.Scope();
            var api = scope.ServiceProvider.GetRequiredService<IContentApi>();

            // "none" has no category, and the test expects it to be left out of the totals rather
            // than given 0.
            var totals = api.Totals(new[] { News, Sub, "none" + _id }).ToDictionary(x => x.Key, x => x.Value);

            Assert.Equal(2, totals[News]);
            Assert.Equal(2, totals[Sub]);
            Assert.False(totals.ContainsKey("none" + _id));
        }

        [Fact]
        public void CreateLimitsTakesOffsetsAndCountsOnlyWhenTheyMatchIncludes()
        {
            using var scope = _app.Scope();
            var api = scope.ServiceProvider.GetRequiredService<IContentApi>();

            // Offsets and counts are used only when each list has as many items as the includes.
            // For "1,x" and "5,6" this gives (1,5) and (0,6), since "x" falls back to offset 0.
            // The unmatched case has an empty offsets list and one count, so both includes get the
            // default (0,10).
            var matched = api.CreateLimits("a,b", "1,x", "5,6").ToList();
            var unmatched = api.CreateLimits("a,b", "", "5").ToList();

            Assert.Equal(new[] { (1, 5), (0, 6) }, matched.Select(x => (x.Offset, x.Count)));
            Assert.Equal(new[] { (0, 10), (0, 10) }, unmatched.Select(x => (x.Offset, x.Count)));
            Assert.Empty(api.CreateLimits(null));
        }

        [Fact]
        public async Task UnknownCategoryGivesAnEmptyBody()
        {
            var response = await _app.CreateClient().GetAsync($"/api/content/none{_id}");

            // An unknown category gives 204 No Content with an empty body, not 404.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(string.Empty, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DefaultLanguagePrefixRedirectsPermanently()
        {
            // Automatic redirects are off, so the 301 response and its Location header can be
            // checked directly.
            var client = _app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

            var response = await client.GetAsync("/en/x");
            var home = await client.GetAsync("/en");
            var mixed = await client.GetAsync("/en/Some/Page?q=Abc");
            var doubled = await client.GetAsync("/en//example.com/a");

            Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
            Assert.Equal("/x", response.Headers.Location.OriginalString);
            Assert.Equal("/", home.Headers.Location.OriginalString);
            Assert.Equal("/Some/Page?q=Abc", mixed.Headers.Location.OriginalString);
            // "/en//example.com/a" becomes "/example.com/a" with one leading slash, not
            // "//example.com/a", which a browser would read as another host.
            Assert.Equal("/example.com/a", doubled.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task LanguageSegmentSetsTheRequestCulture()
        {
            var ru = await GetJson($"/ru/api/content/{News}/a{_id}/title");
            var plain = await GetJson($"/api/content/{News}/a{_id}/title");
            var unknown = await _app.CreateClient().GetAsync($"/de/api/content/{News}");

            Assert.StartsWith("Заголовок ", ru.GetProperty("value").GetString());
            Assert.StartsWith("Title ", plain.GetProperty("value").GetString());
            // "de" is not a language the site serves, so the path does not match and gives 404.
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }
    }
}
