/*
 * Tests the program's background work: the queue that sends saved mail files over SMTP, the
 * builder that makes webp widths for site images, and folder backup to a Seafile remote. Most
 * tests start their own AppFactory, often with settings that point SMTP at a local test server.
 * The shared fixture `_app` writes state before that factory is created, namely the queue setting
 * and the "seafile" entry, so the new program sees it when it starts. The work runs in the
 * background, so assertions poll with Eventually or wait fixed delays sized to the one-second
 * retry period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using ImageMagick;
using IxlaVo.AspNetCore.Razor.TagHelpers;
using IxlaVo.AspNetCore.Services.Backup;
using IxlaVo.AspNetCore.Services.Images;
using IxlaVo.AspNetCore.Services.Mail;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace IxlaVo.AspNetCore.Tests
{
    [Collection("app")]
    public class BackgroundJobsTests
    {
        private readonly AppFactory _app;

        public BackgroundJobsTests(AppFactory app)
        {
            _app = app;
        }

        /// <summary>
        /// Checks the condition up to 100 times with 100 ms between checks, so it waits about ten
        /// seconds at most. The result is the last check, so a condition that turns true during the
        /// final wait still passes.
        /// </summary>
        private static async Task<bool> Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                await Task.Delay(100);
            return condition();
        }

        /// <summary>
        /// Queues into a folder of its own, retried every second, before the program starts.
        /// </summary>
        private string EnableQueue()
        {
            // A fresh temp folder, so Directory.GetFiles counts only files this test queued.
            var queue = Directory.CreateTempSubdirectory("backend-eml").FullName;
            using var scope = _app.Scope();
            // Goes through the shared fixture, so callers must run this before they create their
            // own AppFactory.
            scope.ServiceProvider.GetRequiredService<IEmailSender>().Enable(1, queue);
            return queue;
        }

        /// <summary>
        /// Takes the mailbox from the given app's own MailConfiguration options. A non-null
        /// dateToSend puts off sending until that time.
        /// </summary>
        private static void Send(AppFactory app, string subject, DateTime? dateToSend = null)
        {
            using var scope = app.Scope();
            var mailbox = scope.ServiceProvider.GetRequiredService<IOptions<MailConfiguration>>().Value;
            scope.ServiceProvider.GetRequiredService<IEmailSender>().SendEmail(mailbox, "reader@localhost", subject, "<p>Hello</p>", null, dateToSend);
        }

        [Fact]
        public async Task QueuedMailIsSentThroughSmtpAndDeleted()
        {
            // The queue is enabled first, and the test server's port then reaches the new program
            // through the MailConfiguration settings.
            var queue = EnableQueue();
            using var smtp = new SmtpTestServer();
            using var app = new AppFactory(null, ("MailConfiguration:SmtpServer", "127.0.0.1"), ("MailConfiguration:Port", smtp.Port.ToString()));

            Send(app, "First");
            // Due tomorrow, so it must stay in the queue for the whole test.
            Send(app, "Tomorrow", DateTime.Now.AddDays(1));

            // One delivered message plus one file left, "Tomorrow", means "First" was sent and its
            // file deleted.
            Assert.True(await Eventually(() => smtp.Messages.Count == 1 && Directory.GetFiles(queue).Length == 1));
            // Waits past another retry, so Single also proves that "First" is not sent twice and
            // "Tomorrow" is not sent early.
            await Task.Delay(1500);
            Assert.Contains("Subject: First", smtp.Messages.Single());

            using (var scope = app.Scope())
            {
                var sender = scope.ServiceProvider.GetRequiredService<IEmailSender>();
                sender.Disable();
                Assert.False(sender.IsEnabled());
            }
            // Sent after Disable: the file is still written, but nothing delivers it during the
            // 2.5 s wait, which covers two retry periods.
            Send(app, "Second");
            await Task.Delay(2500);

            // The two files are "Tomorrow" and "Second".
            Assert.Equal(2, Directory.GetFiles(queue, "*.eml").Length);
            Assert.Single(smtp.Messages);
            // The queue folder is not under the web root, so AppFactory does not remove it.
            Directory.Delete(queue, true);
        }

        [Fact]
        public async Task FailedSendKeepsTheFile()
        {
            var queue = EnableQueue();
            int closedPort;
            // The port belonged to a server that is already disposed, so sends to it in this test
            // fail.
            using (var smtp = new SmtpTestServer())
                closedPort = smtp.Port;
            using var app = new AppFactory(null, ("MailConfiguration:SmtpServer", "127.0.0.1"), ("MailConfiguration:Port", closedPort.ToString()));

            Send(app, "Lost");
            await Task.Delay(2500);

            // The failed send leaves its file in the queue.
            Assert.Single(Directory.GetFiles(queue, "*.eml"));
            Directory.Delete(queue, true);
        }

        /// <summary>
        /// Builds SImageTagHelper from the app's scope so its dependencies come from the program's
        /// container. A separate HttpContext carries the query string and, when signedIn, a user
        /// whose identity has an authentication type and so counts as authenticated. The output's
        /// child content is empty, and the helper rewrites the tag name and attributes, which
        /// callers inspect.
        /// </summary>
        private static async Task<TagHelperOutput> Render(AppFactory app, string src, string query = "", bool signedIn = false)
        {
            using var scope = app.Scope();
            var helper = ActivatorUtilities.CreateInstance<SImageTagHelper>(scope.ServiceProvider);
            var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            if (signedIn)
                http.User = new ClaimsPrincipal(new ClaimsIdentity("site"));
            http.Request.QueryString = new QueryString(query);
            helper.Src = src;
            helper.ViewContext = new ViewContext { HttpContext = http };
            var context = new TagHelperContext(new TagHelperAttributeList { new TagHelperAttribute("src", src) }, new Dictionary<object, object>(), "simg");
            var output = new TagHelperOutput("simg", new TagHelperAttributeList(), (_, _) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent()));
            await helper.ProcessAsync(context, output);
            return output;
        }

        /// <summary>
        /// Writes a solid green JPEG into web root /img, where "~/img/..." and "/img/..." point.
        /// </summary>
        private static void WriteImage(AppFactory app, string name, uint width, uint height)
        {
            Directory.CreateDirectory(Path.Combine(app.WebRoot, "img"));
            using var picture = new MagickImage(MagickColors.Green, width, height);
            picture.Write(Path.Combine(app.WebRoot, "img", name), MagickFormat.Jpeg);
        }

        [Fact]
        public async Task SiteImagesGetWebpWidthsThatSurviveARestartUntilCleaned()
        {
            using var app = new AppFactory();
            WriteImage(app, "x.jpg", 1000, 500);

            // Before any build, the helper emits a lazy img: a placeholder src, with the real
            // path, with "~" resolved, in data-src.
            var first = await Render(app, "~/img/x.jpg");
            Assert.Equal("img", first.TagName);
            Assert.Equal("/placeholder.svg", first.Attributes["src"].Value);
            Assert.Equal("/img/x.jpg", first.Attributes["data-src"].Value);

            var builder = app.Services.GetRequiredService<ImagesBuilderService>();
            // Set before StartAsync, so the builder passes once a second instead of at its normal
            // interval.
            builder.EverySeconds = 1;
            await builder.StartAsync(default);
            TagHelperOutput built = null;
            // Renders again on each poll until a build has added data-srcset. The last output is
            // kept in built.
            Assert.True(await Eventually(() => (built = Render(app, "/img/x.jpg").Result).Attributes.ContainsName("data-srcset")));
            await builder.StopAsync(default);
            var srcset = built.Attributes["data-srcset"].Value.ToString();
            Assert.Contains("/siteimages/", srcset);
            // The source is 1000 px wide, so the test expects a 960w file but no 1024w one.
            Assert.Contains(".webp 960w", srcset);
            Assert.DoesNotContain("1024w", srcset);

            // A second program on the same web root. Passing webRoot means this factory does not
            // delete the folder when it is disposed.
            using (var restarted = new AppFactory(app.WebRoot))
            {
                // The same srcset right after the restart shows that the built widths were kept,
                // not rebuilt in memory.
                Assert.Equal(srcset, (await Render(restarted, "/img/x.jpg")).Attributes["data-srcset"].Value);
                // "?img=clean" from a visitor who is not signed in changes nothing. The same query
                // from a signed-in user removes the built files.
                Assert.Equal(srcset, (await Render(restarted, "/img/x.jpg", "?img=clean")).Attributes["data-srcset"].Value);
                var cleaned = await Render(restarted, "/img/x.jpg", "?img=clean", true);
                Assert.Equal("/img/x.jpg", cleaned.Attributes["data-src"].Value);
            }
            // Checked after the restarted program is disposed: cleaning left no slug folders under
            // siteimages.
            Assert.Empty(Directory.GetDirectories(Path.Combine(app.WebRoot, "siteimages")));
        }

        [Fact]
        public async Task ImagesQueuedWhileRebuildRunsDoNotStopIt()
        {
            using var app = new AppFactory();
            WriteImage(app, "big.jpg", 2000, 1000);
            File.WriteAllText(Path.Combine(app.WebRoot, "img", "bad.jpg"), "not a picture");
            var images = app.Services.GetRequiredService<IImages>();

            // Both paths return null before the rebuild. bad.jpg holds text and is not a readable
            // image.
            Assert.Null(images.Get("/img/bad.jpg"));
            Assert.Null(images.Get("/img/big.jpg"));
            var rebuild = Task.Run(images.Rebuild);
            // Keeps asking for new, nonexistent images every 10 ms while Rebuild runs. The test
            // expects this to leave the rebuild running to the end.
            for (var i = 0; !rebuild.IsCompleted; i++)
            {
                images.Get($"/img/new{i}.jpg");
                await Task.Delay(10);
            }

            await rebuild;
            var big = images.Get("/img/big.jpg");
            Assert.Contains(".webp 1920w", big.ImgSrcSet);
            // The picture tag's first source is the widest width, read from the slug folder under
            // siteimages.
            Assert.StartsWith($"<source srcset=\"/siteimages/{big.Slug}/1920.webp\" media=\"(min-width: 1920px)\">", big.PictureTag);
        }

        [Fact]
        public async Task FolderBackupUploadsDeletesAndRestores()
        {
            // The remote folder comes from the shared fixture's "seafile" entry, written before
            // this test's program starts. old.txt exists only on the remote.
            var library = Path.Combine(_app.NewSeafileRemote(), "lib", "docs");
            Directory.CreateDirectory(library);
            File.WriteAllText(Path.Combine(library, "old.txt"), "gone locally");
            using var app = new AppFactory();
            var local = Path.Combine(app.WebRoot, "docs");
            Directory.CreateDirectory(local);
            File.WriteAllText(Path.Combine(local, "a.txt"), "a");
            File.WriteAllText(Path.Combine(local, "b.txt"), "b");
            var backup = app.Services.GetRequiredService<IBackup>();
            var files = app.Services.GetRequiredService<IRemoteFileManager>();
            Assert.Empty(await files.GetFilesAsync("docs"));

            // With the last argument true, the run also deletes remote files that are missing
            // locally, which is why old.txt disappears.
            Assert.True(backup.Backup("docs", false, true));
            Assert.True(await Eventually(() => !backup.InProgress && !File.Exists(Path.Combine(library, "old.txt"))));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(library).Select(Path.GetFileName).OrderBy(x => x));

            File.Delete(Path.Combine(local, "a.txt"));
            await Task.Delay(200);
            // a.txt was deleted locally, and the restore brings it back from the remote with its
            // content.
            Assert.True(backup.Restore("docs", false, false));
            Assert.True(await Eventually(() => File.Exists(Path.Combine(local, "a.txt"))));
            Assert.Equal("a", File.ReadAllText(Path.Combine(local, "a.txt")));

            // A run that fails midway (the remote "clash" is a file) ends its session.
            Directory.CreateDirectory(Path.Combine(app.WebRoot, "clash"));
            File.WriteAllText(Path.Combine(app.WebRoot, "clash", "x.txt"), "x");
            // A file named "clash" sits where the backup of the local "clash" folder needs a
            // remote folder.
            File.WriteAllText(Path.Combine(library, "..", "clash"), "a file");
            // A new run is only started once no earlier run is in progress.
            Assert.True(await Eventually(() => !backup.InProgress));
            Assert.True(backup.Backup("clash", false, false));
            Assert.True(await Eventually(() => !backup.InProgress));
            // The next backup of docs still uploads c.txt, so the failed run did not leave the
            // backup stuck.
            File.WriteAllText(Path.Combine(local, "c.txt"), "c");
            Assert.True(backup.Backup("docs", false, false));
            Assert.True(await Eventually(() => !backup.InProgress));
            Assert.True(File.Exists(Path.Combine(library, "c.txt")));

            // A download that fails keeps the local file.
            Assert.True(await files.TryConnect());
            // only.txt is not on the remote, so the download fails. Record.ExceptionAsync takes
            // the exception so the test can check that the local copy is unchanged.
            File.WriteAllText(Path.Combine(local, "only.txt"), "mine");
            await Record.ExceptionAsync(() => files.DownloadFileAsync("docs", "only.txt"));
            await files.Disconnect();
            Assert.Equal("mine", File.ReadAllText(Path.Combine(local, "only.txt")));
        }

        [Fact]
        public async Task BackupOfAMissingFolderEndsAndCancelStops()
        {
            var remote = _app.NewSeafileRemote();
            using var app = new AppFactory();
            var backup = app.Services.GetRequiredService<IBackup>();

            // A missing local folder is still accepted as a run. The run ends and writes nothing
            // to the remote library.
            Assert.True(backup.Backup("missing", true, false));
            Assert.True(await Eventually(() => !backup.InProgress));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(remote, "lib")));

            Directory.CreateDirectory(Path.Combine(app.WebRoot, "docs"));
            Assert.True(backup.Backup("docs", false, false));
            // InProgress is false as soon as Cancel returns, even though the run started just
            // before.
            backup.Cancel();
            Assert.False(backup.InProgress);
            // A run that began before Cancel ends before the program, and its session, are disposed.
            await Task.Delay(500);
        }
    }
}
