/*
 * Integration tests drive the IGallery service and the gallery HTTP endpoints of a shared test
 * host. They cover image records, width variants written under gallery/<width>/, importing files
 * dropped into the web root, paged search, serving files by width, cookie or slug with ETag
 * revalidation, and a backup to a Seafile remote. Pictures are real JPEGs made with Magick.NET, so
 * resized dimensions can be measured. A random suffix on every slug and file name keeps records
 * apart between tests that share the same app and folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ImageMagick;
using IxlaVo.AspNetCore.Services.Gallery;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    /// <summary>
    /// The "app" collection gives these tests the shared AppFactory fixture, and xUnit runs tests
    /// in one collection one after another.
    /// </summary>
    [Collection("app")]
    public class GalleryTests
    {
        private readonly AppFactory _app;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own eight-character
        /// suffix from a fresh Guid.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public GalleryTests(AppFactory app)
        {
            _app = app;
        }

        /// <summary>
        /// Originals lie directly in wwwroot/gallery, and variants lie in subfolders named after
        /// the requested width.
        /// </summary>
        private static string GalleryPath(AppFactory app) => Path.Combine(app.WebRoot, "gallery");

        /// <summary>
        /// The folder is created first because a variant folder may not exist yet. The picture is a
        /// plain red JPEG of the given size.
        /// </summary>
        private static void WritePicture(string file, int width, int height)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using var picture = new MagickImage(MagickColors.Red, (uint)width, (uint)height);
            picture.Write(file, MagickFormat.Jpeg);
        }

        /// <summary>
        /// A stored image whose 400x200 original lies where the gallery keeps it.
        /// </summary>
        private static Image AddPicture(IGallery gallery, AppFactory app, string slug, string description = null)
        {
            // The file name comes from the returned record, so the picture lands wherever the
            // gallery expects the original.
            var image = gallery.AddImage(description, "jpg", 400, slug);
            WritePicture(Path.Combine(GalleryPath(app), image.FileName), 400, 200);
            return image;
        }

        [Fact]
        public void VariantsAreResizedWithoutUpscalingAndRemoved()
        {
            using var scope = _app.Scope();
            var gallery = scope.ServiceProvider.GetRequiredService<IGallery>();
            var image = AddPicture(gallery, _app, "v" + _id);

            // The 400x200 original is resized to 100x50, which keeps the aspect ratio. The 800
            // request stays 400 wide because the image is not upscaled, yet it is still filed in
            // folder "800" and listed as width 800.
            gallery.AddOrUpdateVariant(image.Id, 100);
            var large = gallery.AddOrUpdateVariant(image.Id, 800);

            var small = new MagickImageInfo(Path.Combine(GalleryPath(_app), "100", image.FileName));
            Assert.Equal((100u, 50u), (small.Width, small.Height));
            Assert.Equal(400u, new MagickImageInfo(Path.Combine(GalleryPath(_app), "800", image.FileName)).Width);
            Assert.Equal(new[] { 100, 800 }, large.ExistingWidths);
            Assert.Contains(image.FileName, gallery.GetFilesInWidth(100));

            // Removing width 100 leaves the 800 variant listed.
            gallery.RemoveVariant(image.Id, 100);

            Assert.Equal(new[] { 800 }, gallery.ExistingWidths(image.Id));
        }

        [Fact]
        public void ImportStoresAllowedFilesOnceAndRemoveImageDeletesItsFiles()
        {
            using var scope = _app.Scope();
            var gallery = scope.ServiceProvider.GetRequiredService<IGallery>();
            // A JPEG and a text file are dropped straight into the gallery folder. Import must
            // pick up only the image, and its slug is the file name without the extension.
            WritePicture(Path.Combine(GalleryPath(_app), $"sea{_id}.jpg"), 300, 100);
            File.WriteAllText(Path.Combine(GalleryPath(_app), $"notes{_id}.txt"), "not an image");

            // Import runs twice: the first call reports the file as "imported" and the second as
            // "exists", so no second record is made.
            var first = gallery.ImportImages(true, false).ToList();
            var again = gallery.ImportImages(true, false).ToList();

            Assert.Equal("imported", first.Single(x => x.FileName == $"sea{_id}.jpg").Status);
            Assert.DoesNotContain(first, x => x.FileName == $"notes{_id}.txt");
            Assert.Equal("exists", again.Single(x => x.FileName == $"sea{_id}.jpg").Status);
            var image = gallery.GetAllImages().Single(x => x.Slug == "sea" + _id);
            Assert.Equal(300, image.Width);
            Assert.Equal($"/gallery/sea{_id}.jpg", gallery.GetImageUrl("sea" + _id));

            // A variant is created first so the test can check that RemoveImage deletes the
            // variant file as well as the original. A second removal of the same id returns false.
            gallery.AddOrUpdateVariant(image.Id, 100);
            Assert.True(gallery.RemoveImage(image.Id));

            Assert.False(File.Exists(Path.Combine(GalleryPath(_app), $"sea{_id}.jpg")));
            Assert.False(File.Exists(Path.Combine(GalleryPath(_app), "100", $"sea{_id}.jpg")));
            Assert.Null(gallery.GetImage(image.Id));
            Assert.False(gallery.RemoveImage(image.Id));
        }

        [Fact]
        public async Task SearchPagesImagesBySlugOrDescription()
        {
            // The scope is closed before any HTTP request is sent.
            using (var scope = _app.Scope())
            {
                var gallery = scope.ServiceProvider.GetRequiredService<IGallery>();
                gallery.AddImage(null, "jpg", 10, $"s{_id}-1");
                gallery.AddImage("Sea " + _id, "jpg", 10, "x" + _id);
                gallery.AddImage(null, "jpg", 10, $"s{_id}-3");
            }
            var client = _app.CreateClient();

            // The search matches slugs and descriptions, and "pagelen" sets the page size. "url"
            // carries the slug and "name" the description. "more" is true while pages remain. The
            // /ru prefix reaches the same endpoint.
            var page1 = JsonDocument.Parse(await client.GetStringAsync($"/api/gallery?search={_id}&page=1&pagelen=2")).RootElement;
            var page2 = JsonDocument.Parse(await client.GetStringAsync($"/ru/api/gallery?search={_id}&page=2&pagelen=2")).RootElement;

            Assert.Equal(new[] { $"s{_id}-1", $"s{_id}-3" }, page1.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("url").GetString()));
            Assert.True(page1.GetProperty("more").GetBoolean());
            var last = page2.GetProperty("items").EnumerateArray().Single();
            Assert.Equal(("x" + _id, "Sea " + _id), (last.GetProperty("url").GetString(), last.GetProperty("name").GetString()));
        }

        [Fact]
        public async Task MiddlewareServesFilesWidthsSlugsAndCacheValidation()
        {
            Image image;
            using (var scope = _app.Scope())
            {
                var gallery = scope.ServiceProvider.GetRequiredService<IGallery>();
                image = AddPicture(gallery, _app, "m" + _id);
                gallery.AddOrUpdateVariant(image.Id, 200);
            }
            var client = _app.CreateClient();
            var original = File.ReadAllBytes(Path.Combine(GalleryPath(_app), image.FileName));
            var variant = File.ReadAllBytes(Path.Combine(GalleryPath(_app), "200", image.FileName));

            // No 150-wide variant exists, so both ?w=150 and the _w=150 cookie must return the 200
            // variant's bytes. The slug path returns the original.
            var whole = await client.GetAsync($"/gallery/{image.FileName}");
            var byWidth = await client.GetByteArrayAsync($"/gallery/{image.FileName}?w=150");
            var bySlug = await client.GetByteArrayAsync($"/gallery/slug/m{_id}");
            var cookie = new HttpRequestMessage(HttpMethod.Get, $"/gallery/{image.FileName}");
            cookie.Headers.Add("Cookie", "_w=150");
            var byCookie = await (await client.SendAsync(cookie)).Content.ReadAsByteArrayAsync();

            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal("image/jpg", whole.Content.Headers.ContentType.MediaType);
            Assert.Equal(original, await whole.Content.ReadAsByteArrayAsync());
            Assert.Equal(variant, byWidth);
            Assert.Equal(variant, byCookie);
            Assert.Equal(original, bySlug);

            var revalidate = new HttpRequestMessage(HttpMethod.Get, $"/gallery/{image.FileName}");
            // Sending back the ETag from the first response must give 304 Not Modified.
            revalidate.Headers.TryAddWithoutValidation("If-None-Match", whole.Headers.GetValues("ETag").Single());
            Assert.Equal(HttpStatusCode.NotModified, (await client.SendAsync(revalidate)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/gallery/missing{_id}.jpg")).StatusCode);
        }

        [Fact]
        public async Task UseSeafileMarksWrittenFilesAndTheBackupUploadsThem()
        {
            // NewSeafileRemote gives a folder that stands for the remote. A second AppFactory
            // turns Gallery:UseSeafile on, and writing a variant leaves a marker file under
            // filelog.
            var remote = _app.NewSeafileRemote();
            using var app = new AppFactory(null, ("Gallery:UseSeafile", "true"));
            Image image;
            using (var scope = app.Scope())
            {
                var gallery = scope.ServiceProvider.GetRequiredService<IGallery>();
                image = AddPicture(gallery, app, "b" + _id);
                gallery.AddOrUpdateVariant(image.Id, 100);
            }

            var uploaded = Path.Combine(remote, "lib", "gallery", "100", image.FileName);
            var marker = Path.Combine(app.WebRoot, "filelog", "gallery", "100", image.FileName);
            // The loop polls for up to ten seconds, 100 times 100 ms, until the remote copy exists
            // and the marker has been removed after the upload.
            for (var i = 0; i < 100 && (!File.Exists(uploaded) || File.Exists(marker)); i++)
                await Task.Delay(100);

            Assert.Equal(File.ReadAllBytes(Path.Combine(GalleryPath(app), "100", image.FileName)), File.ReadAllBytes(uploaded));
            Assert.False(File.Exists(marker));

            // A variant written after the first upload must also reach the remote within five
            // seconds, so the backup keeps running after its first pass.
            using (var scope = app.Scope())
                scope.ServiceProvider.GetRequiredService<IGallery>().AddOrUpdateVariant(image.Id, 50);
            var later = Path.Combine(remote, "lib", "gallery", "50", image.FileName);
            for (var i = 0; i < 50 && !File.Exists(later); i++)
                await Task.Delay(100);
            Assert.True(File.Exists(later));
            Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().GetAsync("/api/gallery")).StatusCode);
        }
    }
}
