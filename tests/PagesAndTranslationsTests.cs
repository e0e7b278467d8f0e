/*
 * Integration tests on the shared app cover page fragments in IRawContent, per-culture
 * translations in ILocalizationManager, the database string localizer that reads them, and the
 * typed entries of IKeyValueRepo. A fragment has a slug, HTML, a place number and either one page
 * URL or "*" for every page. _app.Scope(lang) opens a service scope for that request language, and
 * the random suffix keeps keys apart from other tests.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Extensions.Localization;
using IxlaVo.AspNetCore.Models;
using IxlaVo.AspNetCore.Services.KeyValue;
using IxlaVo.AspNetCore.Services.Localizer;
using IxlaVo.AspNetCore.Services.RawContent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    [Collection("app")]
    public class PagesAndTranslationsTests
    {
        private readonly AppFactory _app;
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public PagesAndTranslationsTests(AppFactory app)
        {
            _app = app;
        }

        /// <summary>
        /// Resolves a required service from the given scope.
        /// </summary>
        private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

        [Fact]
        public void PageFragmentsAreSeededSavedReadSearchedAndRemoved()
        {
            using var scope = _app.Scope();
            var pages = Get<IRawContent>(scope);
            var about = "/about" + _id;

            // Init alone does not make the slug appear in the page's content.
            pages.Init("banner" + _id, about);
            Assert.DoesNotContain("banner" + _id, pages.GetPageContent(about).Keys);
            var banner = pages.AddOrUpdate(new RawContent { Slug = "banner" + _id, Description = "Welcome banner", Url = "*", HtmlValue = "<b>zebra" + _id + "</b>", Place = 1 });
            var footer = pages.AddOrUpdate(new RawContent { Slug = "footer" + _id, Description = "Footer", Url = about, HtmlValue = "<i>footer</i>", Place = 2 });

            Assert.Equal("<b>zebra" + _id + "</b>", pages.Get(banner.Id, "*").HtmlValue);
            Assert.Equal(2, pages.Get("footer" + _id, about).Place);
            // The "*" banner shows up on /about together with the footer, but GetContents(about)
            // lists only fragments bound to that exact URL.
            Assert.Equal(new[] { "banner" + _id, "footer" + _id }, pages.GetPageContent(about).Keys.Where(x => x.EndsWith(_id)).OrderBy(x => x));
            Assert.Equal("footer" + _id, pages.GetContents(about).Single().Slug);
            Assert.Contains(pages.GetContents(), x => x.Id == banner.Id);
            // GetUrlStatus gives the place of the fragment for each URL, and 0 where it is not
            // placed: 2 for /about and 0 for /other.
            Assert.Equal(new[] { 2, 0 }, pages.GetUrlStatus(footer.Id, new[] { about, "/other" }).Values);
            Assert.Equal(banner.Id, pages.Search("zebra" + _id).Single().Id);
            Assert.Equal(footer.Id, pages.Search("footer" + _id, about).Single().Id);
            // Get by id matches the stored URL exactly, so the "*" banner is not found under
            // /about. Search with a URL limits matches to that page.
            Assert.Null(pages.Get(banner.Id, about));
            Assert.Null(pages.Get("missing" + _id, about));

            // Passing the existing Id turns AddOrUpdate into an update, and the page content shows
            // the new HTML.
            pages.AddOrUpdate(new RawContent { Id = banner.Id, Slug = "banner" + _id, Description = "Welcome banner", Url = "*", HtmlValue = "<b>lion</b>", Place = 1 });
            Assert.Equal("<b>lion</b>", pages.GetPageContent(about)["banner" + _id].Html);
            pages.Remove(banner.Id);
            Assert.Empty(pages.GetContents().Where(x => x.Id == banner.Id));
            Assert.DoesNotContain("banner" + _id, pages.GetPageContent(about).Keys);
        }

        [Fact]
        public void AFragmentIsEitherOnEveryPageOrOnOne()
        {
            using var scope = _app.Scope();
            var pages = Get<IRawContent>(scope);
            var slug = "menu" + _id;

            var everywhere = pages.AddOrUpdate(new RawContent { Slug = slug, Description = "Menu", Url = "*", HtmlValue = "all", Place = 1 });
            // A second "*" fragment with the same slug and no Id is refused with null.
            Assert.Null(pages.AddOrUpdate(new RawContent { Slug = slug, Description = "Menu again", Url = "*", HtmlValue = "twice", Place = 1 }));
            // Updating with a single URL replaces the "*" binding, and updating back to "*" leaves
            // only "*", so a fragment never holds both.
            var onePage = pages.AddOrUpdate(new RawContent { Id = everywhere.Id, Slug = slug, Description = "Menu", Url = "/one", HtmlValue = "one", Place = 3 });

            Assert.Equal(new[] { "/one" }, onePage.PageContents.Select(x => x.Url));
            var back = pages.AddOrUpdate(new RawContent { Id = everywhere.Id, Slug = slug, Description = "Menu", Url = "*", HtmlValue = "all", Place = 1 });
            Assert.Equal(new[] { "*" }, back.PageContents.Select(x => x.Url));
        }

        [Fact]
        public void TranslationsAreAddedFoundExportedImportedAndRemoved()
        {
            var key = "Hello" + _id;
            using (var scope = _app.Scope("ru"))
            {
                var translations = Get<ILocalizationManager>(scope);
                Assert.Contains("en", translations.GetLanguages());
                Assert.Contains(translations.GetCurtures(), x => x.Name == "ru");

                // The value is trimmed on save, and FindKeyByValue looks the key up from the
                // stored value.
                translations.AddOrUpdate(key, " Привет ");
                Assert.Equal("Привет", translations.GetValue(key));
                Assert.Equal(key, translations.FindKeyByValue("Привет"));
                Assert.Contains(key, translations.GetKeys());
                Assert.Contains(translations.Export(), x => x.Key == key && x.Value == "Привет");

                // With false, Import keeps existing values and returns the items it did not write,
                // here the existing key, while new keys are added. With true it overwrites and
                // returns nothing.
                var kept = translations.Import(new[] { new ResourceItem { Key = key, Value = "Здравствуй" }, new ResourceItem { Key = "Bye" + _id, Value = "Пока" } }, false);
                Assert.Equal(new[] { key }, kept.Select(x => x.Key));
                Assert.Equal("Привет", translations.GetValue(key));
                Assert.Equal("Пока", translations.GetValue("Bye" + _id));
                Assert.Empty(translations.Import(new[] { new ResourceItem { Key = key, Value = "Здравствуй" } }, true));
                Assert.Equal("Здравствуй", translations.GetValue(key));
            }
            using (var scope = _app.Scope("en"))
            {
                var translations = Get<ILocalizationManager>(scope);
                // Keys are shared across cultures and values are not. In "en" the key is listed
                // with Id 0 and an empty value, and the Russian value is not found.
                var untranslated = translations.GetResources().ToList().Single(x => x.Key == key);
                Assert.Equal((0, string.Empty), (untranslated.Id, untranslated.Value));
                Assert.Equal(string.Empty, translations.GetValue(key));
                Assert.Equal(string.Empty, translations.FindKeyByValue("Здравствуй"));
            }
            using (var scope = _app.Scope("ru"))
            {
                var translations = Get<ILocalizationManager>(scope);
                // The entry is removed by the resource Id listed in the "ru" culture.
                translations.Remove(translations.GetResources().ToList().Single(x => x.Key == "Bye" + _id).Id);
                Assert.Equal(string.Empty, translations.GetValue("Bye" + _id));
            }
        }

        [Fact]
        public void ACultureThatIsNotStoredTakesNoTranslations()
        {
            // "de" is not a stored culture, so saving does nothing, no resources are listed,
            // nothing is exported, and Import returns every item as not written.
            using var scope = _app.Scope("de");
            var translations = Get<ILocalizationManager>(scope);

            translations.AddOrUpdate("Hello" + _id, "Hallo");
            var kept = translations.Import(new[] { new ResourceItem { Key = "Bye" + _id, Value = "Tschüss" } }, true);

            Assert.Equal(string.Empty, translations.GetValue("Hello" + _id));
            Assert.Empty(translations.GetResources());
            Assert.Equal(new[] { "Bye" + _id }, kept.Select(x => x.Key));
            Assert.Empty(translations.Export());
        }

        [Fact]
        public void LocalizerReadsWhatTheManagerSavesInTheRequestLanguage()
        {
            var key = "Welcome {0}" + _id;
            using var scope = _app.Scope("ru");
            var localizer = Get<IStringLocalizer>(scope);

            // Before a translation exists, the localizer reports ResourceNotFound and formats the
            // key itself with the argument. After AddOrUpdate, the same localizer returns the
            // translation.
            var missing = localizer[key, "Anna"];
            Get<ILocalizationManager>(scope).AddOrUpdate(key, "Добро пожаловать, {0}" + _id);

            Assert.True(missing.ResourceNotFound);
            Assert.Equal("Welcome Anna" + _id, missing.Value);
            Assert.Equal("Добро пожаловать, Anna" + _id, localizer[key, "Anna"].Value);
            Assert.False(localizer[key].ResourceNotFound);
            Assert.Contains(Get<IStringLocalizerFactory>(scope).Create(null).GetAllStrings(false), x => x.Name == key);
            // WithCulture reads "en", where the key has no value, and leaves the process-wide
            // default culture unset.
            Assert.True(((DbStringLocalizer)localizer).WithCulture(new CultureInfo("en"))[key].ResourceNotFound);
            Assert.Null(CultureInfo.DefaultThreadCurrentCulture);
            // One hundred parallel reads through the same scope must all list the key.
            Parallel.For(0, 100, i => Assert.Contains(Get<IStringLocalizerFactory>(scope).Create(null).GetAllStrings(false), x => x.Name == key));
        }

        [Fact]
        public void KeyValueEntriesAreStoredReadAsTheirTypeListedAndRemoved()
        {
            using var scope = _app.Scope();
            var keys = Get<IKeyValueRepo>(scope);

            // The second write replaces 41. An object value is read back as its own type.
            keys.AddOrUpdate("answer" + _id, 41);
            keys.AddOrUpdate("answer" + _id, 42);
            keys.AddOrUpdate("point" + _id, new LocalizedValue { Lang = "en", Value = "x" });

            Assert.Equal(42, keys.GetValue<int>("answer" + _id));
            Assert.Equal("x", keys.GetValue<LocalizedValue>("point" + _id).Value);
            Assert.Equal(new[] { "answer" + _id, "point" + _id }, keys.GetAll().Where(x => x.Key.EndsWith(_id)).Select(x => x.Key).OrderBy(x => x));
            keys.Remove("answer" + _id);
            // After removal, GetValue returns the type's default, 0 for int.
            Assert.Equal(0, keys.GetValue<int>("answer" + _id));
        }
    }
}
