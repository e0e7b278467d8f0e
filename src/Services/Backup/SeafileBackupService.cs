/*
 * Mirrors web-root files to a Seafile library in the background, driven by marker files under the
 * web root's "filelog" folder. Each marker's path relative to that folder names a web-root file,
 * and its text names the operation: create or update uploads the file, delete removes the remote
 * copy, and restore downloads it back. ExecuteAsync runs Process, then waits a second. When
 * markers exist, Process opens one session, finds the configured library, and dispatches each
 * marker to Upload, Delete or Download, deleting the marker after success. Settings are read once
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.KeyValue;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using SeafClient;
using SeafClient.Types;
using System.Text;

namespace IxlaVo.AspNetCore.Services.Backup
{
    public class SeafileBackupService : BackgroundService
    {
        private readonly ILogger<SeafileBackupService> _logger;
        private readonly Seafile _seafile;
        private readonly IKeyValueRepo _keys;
        private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _env;

        private string LogPath => Path.Combine(_env.WebRootPath, "filelog");
        /// <summary>
        /// Set in ExecuteAsync before each pass and cleared at the end of Process.
        /// </summary>
        public bool InProgress { get; private set; }

        public SeafileBackupService(IServiceProvider sp, IConfiguration configuration,  Microsoft.AspNetCore.Hosting.IHostingEnvironment env) 
        {
            _env = env;
            _logger = sp.GetService<ILogger<SeafileBackupService>>();
            // The key-value store is opened with the MySQL "DefaultConnection" connection string,
            // and the "seafile" settings are read from it only here, so later changes are not
            // picked up.
            using var db = new KeyValueDbContext(new DbContextOptionsBuilder<KeyValueDbContext>().UseMySql(configuration.GetConnectionString("DefaultConnection")).Options);
            _keys = new KeyValueRepo(db);
            // Process checks this for null and then returns at once on every pass.
            _seafile = _keys.GetValue<Seafile>("seafile");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogDebug("Seafile backup service is starting");
            stoppingToken.Register(() => _logger.LogDebug("Seafile backup service is stopping."));
            while (!stoppingToken.IsCancellationRequested)
            {
                InProgress = true;
                _logger.LogDebug("Seafile backup service running in background");
                // Each pass ends before the next one starts, a second later.
                await Process();
                await Task.Delay(1000, stoppingToken);
            }
            _logger.LogDebug("Seafile backup service is stopping");
        }

        /// <summary>
        /// Returns the remote folder that holds a file. The path is split on the platform
        /// separator, empty segments are dropped, and every segment but the last is prefixed with
        /// "/". For example, "/docs/2020/a.pdf" on Linux gives "/docs/2020", while "/a.pdf" gives
        /// an empty string.
        /// </summary>
        private string TargetSeafileDir(string path)
        {
            StringBuilder res = new StringBuilder();
            string[] segments = path.Split(Path.DirectorySeparatorChar)
                .Where(x => !string.IsNullOrEmpty(x)).ToArray();
            for (int i = 0; i < segments.Length - 1; i++)
            {
                res.AppendFormat("/{0}", segments.ElementAt(i) );
            }
            return res.ToString();
        }

        /// <summary>
        /// Returns true whenever it does not throw.
        /// </summary>
        private async Task<bool> Upload(SeafSession session, SeafLibrary lib, string path, bool replace = false)
        {
            var filename = path.Split(Path.DirectorySeparatorChar).Last();
            var targetdir = TargetSeafileDir(path);
            //try delete to recreate
            try
            {
                // A remote file with the same name is deleted first so the upload recreates it;
                // any failure here is swallowed so the upload is still attempted.
                var files = await session.ListDirectory(lib, targetdir);
                var file = files.FirstOrDefault(x => x.Name == filename);
                if (file != null)
                    await session.DeleteFile(file);
            }
            catch { }

            // Queue yields paths that begin with a separator, so plain concatenation with the web
            // root gives the local file.
            using (var stream = File.OpenRead(_env.WebRootPath + path))
                await session.UploadSingle(lib, "/", targetdir, filename, stream);
            return true;

        }
        private async Task<bool> Delete(SeafSession session, SeafLibrary lib, string path)
        {
            // Remote paths use '/', so platform separators are swapped before the delete.
            if (await session.DeleteFile(lib, path.Replace(Path.DirectorySeparatorChar, '/')))
            {
                var seafiledir = TargetSeafileDir(path);
                // After a successful delete, the parent folder is removed if it is now empty. An
                // empty result from TargetSeafileDir means the library root, which is never
                // removed.
                if (seafiledir.Length > 0 && (await session.ListDirectory(lib, seafiledir)).Count == 0)
                    await session.DeleteDirectory(lib, seafiledir);
            }
           
            return true;
        }

        private async Task<bool> Download(SeafSession session, SeafLibrary lib, string path)
        {
            _logger.LogDebug("Start downloading file {0} from library {1}", path, lib.Name);
            using (var stream = await session.DownloadFile(lib, path.Replace(Path.DirectorySeparatorChar, '/')))
            {
                // Any local copy is removed once the remote file is open, so a failed download
                // keeps it.
                if (File.Exists(_env.WebRootPath + path))
                    File.Delete(_env.WebRootPath + path);
                var file = new FileInfo(_env.WebRootPath + path);
                // Missing local folders are created so the restored file can be written at its
                // original web-root path.
                if (!file.Directory.Exists)
                {
                    _logger.LogDebug("Creating target directory: {0}", file.Directory.FullName);
                    file.Directory.Create(); 
                }
                 
                using (var fs = new FileStream(_env.WebRootPath + path, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    await stream.CopyToAsync(fs);
                    await stream.FlushAsync();
                    await fs.FlushAsync();
                    fs.Close();
                }
                stream.Close();
                _logger.LogDebug("File donwloaded: {0}", _env.WebRootPath + path);
            }
                
            return true;
        }

        /// <summary>
        /// Lists every marker file at any depth below LogPath. Path is the full name with the
        /// LogPath prefix removed, so "&lt;LogPath&gt;/docs/a.pdf" becomes "/docs/a.pdf"; Date is
        /// the marker's last write time.
        /// </summary>
        private IEnumerable<FileLog> Queue()
        {
            var logdirectory = new DirectoryInfo(LogPath);
            return logdirectory.EnumerateFiles("*.*", SearchOption.AllDirectories)
                .Select(s => new FileLog { Path = s.FullName.Replace(LogPath, ""), Date = s.LastWriteTime });
        }

        private async Task Process()
        {
            _logger.LogWarning("Start background process for backup");
            if (_seafile is null)
                return;
            var url = new Uri(_seafile.Url, UriKind.Absolute);
            var username = _seafile.Login;
            char[] password = _seafile.Password.ToCharArray();
            var processingfile = string.Empty;
            try
            {
                // The queue is read here only to decide whether to log in, then read again for the
                // pass, so markers added in between are also handled.
                if (Queue().OrderByDescending(x => x.Path.Length).ToList().Count > 0)
                {
                    SeafSession session = await SeafSession.Establish(url, username, password);
                    IList<SeafLibrary> libraries = await session.ListLibraries();
                    var lib = libraries.FirstOrDefault(x => x.Name == _seafile.Library);
                    if (lib != null)
                    {
                        // Longest paths come first, so deeper files are handled before shallower
                        // ones in the same pass.
                        foreach (var path in Queue().OrderByDescending(x => x.Path.Length).ToList())
                        {
                            bool processok = false;
                            processingfile = path.Path;
                            // The whole file text must equal an operation name exactly. Any other
                            // text, such as one with a trailing newline, reaches default and
                            // leaves processok false, so the marker stays for the next pass.
                            var operation = File.ReadAllText(LogPath + path.Path);
                            _logger.LogWarning("Trying to {0} file: {1}", operation, processingfile);
                            switch (operation)
                            {
                                case "create":
                                    processok = await Upload(session, lib, processingfile);
                                    break;
                                case "update":
                                    processok = await Upload(session, lib, processingfile, true);
                                    break;
                                case "delete":
                                    processok = await Delete(session, lib, processingfile);
                                    break;
                                case "restore":
                                    processok = await Download(session, lib, processingfile);
                                    break;
                                default:
                                    break;
                            }
                            if (processok)
                            {
                                FileInfo fileinfo = new FileInfo(LogPath + path.Path);
                                var directory = fileinfo.Directory;
                                File.Delete(LogPath + path.Path);
                                // Once the marker is deleted, its folder is removed too if it is
                                // now empty, but never the LogPath root itself.
                                if (directory.FullName != LogPath && directory.EnumerateFileSystemInfos().Count() == 0)
                                    directory.Delete();
                            }
                        }
                    }
                }
                // An exception skips this and leaves InProgress true.
                InProgress = false;

            }
            catch (Exception ex)
            {
                // Only the message is logged; markers not yet handled stay on disk and are retried
                // on the next pass.
                _logger.LogError("Error processing file {0}: {1}", processingfile, ex.Message);
            }
        }

    }
}
