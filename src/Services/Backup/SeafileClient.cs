/*
 * Acts as the remote side of the backup through a Seafile server, working inside one library.
 * Server URL, login, password and library name are read once in the constructor from the key-value
 * store under the key "seafile". TryConnect opens one shared session that every public operation
 * uses. Without that session, the listing methods return empty lists and the transfer methods
 * return false. Disconnect or Dispose closes the session and clears it. Public methods build the
 * path "/dir/file" and pass it to private helpers, which use it as the library path and, appended
 * to WebRootPath, as the local file.
 */
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.KeyValue;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SeafClient;
using SeafClient.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IxlaVo.AspNetCore.Services.Backup
{
    public class SeafileClient:IRemoteFileManager, IDisposable
    {
        private readonly Seafile _seafile;
        private readonly IKeyValueRepo _keys;
        private readonly IWebHostEnvironment _env;
        private readonly ILogger Logger;
        private SeafSession _seafSession;
        private readonly IMemoryCache _cache;

        public SeafileClient(IServiceProvider sp, IConfiguration configuration, IWebHostEnvironment env, IMemoryCache cache)
        {
            _env = env;
            Logger = sp.GetService<ILogger<SeafileClient>>();
            // The context is built from the DefaultConnection string with the MySQL provider and
            // disposed when the constructor ends, after the settings have been read.
            using var db = new KeyValueDbContext(new DbContextOptionsBuilder<KeyValueDbContext>().UseMySql(configuration.GetConnectionString("DefaultConnection")).Options);
            _keys = new KeyValueRepo(db, cache);
            _seafile = _keys.GetValue<Seafile>("seafile");
        }
        /// <summary>
        /// Drops empty segments and the last one: "/img/2020/a.png" gives "/img/2020"; "/a.png"
        /// gives an empty string.
        /// </summary>
        private string TargetSeafileDir(string path)
        {
            var d = new StringBuilder();
            var segments = path.Split('/').Where(x=>!string.IsNullOrEmpty(x)).ToArray();
            for (int i = 0; i < segments.Length - 1; i++) d.AppendFormat("/{0}", segments.ElementAt(i));
            return d.ToString();
        }

        /// <summary>
        /// A remote file with the same name is deleted first; errors while listing or deleting are
        /// swallowed, so a missing remote directory does not block the upload.
        /// </summary>
        private async Task<bool> Upload(SeafSession session, SeafLibrary lib, string path, bool replace = false)
        {
            var segments = path.Split('/');
            var filename = segments.Last();
            var targetdir = TargetSeafileDir(path);
            try {
                    var fd = (await session.ListDirectory(lib, targetdir)).FirstOrDefault(x => x.Name == filename);
                    if (fd != null) await session.DeleteFile(fd);
            }
            catch { }
            using (var stream = File.OpenRead(_env.WebRootPath + path)) {
                await session.UploadSingle(lib, "/", targetdir, filename, stream);
            }
            return true;
        }

        private async Task<bool> Delete(SeafSession session, SeafLibrary lib, string path)
        {
            // Backslashes become forward slashes; if the file was deleted and its parent folder,
            // other than the library root, is now empty, that folder is removed too.
            if (await session.DeleteFile(lib, path.Replace(Path.DirectorySeparatorChar, '/'))) {
                var seafiledir = TargetSeafileDir(path);
                if (seafiledir.Length > 0 && (await session.ListDirectory(lib, seafiledir)).Count == 0) {
                    await session.DeleteDirectory(lib, seafiledir);
                }

            }
            return true;
        }

        private async Task<bool> Download(SeafSession session, SeafLibrary lib, string path)
        {
            Logger.LogDebug("Start downloading file {0} from library {1}", path, lib.Name);
            // The remote stream is opened before the local file is removed, so a failed open
            // leaves the local copy in place.
            using (var stream = await session.DownloadFile(lib, path.Replace(Path.DirectorySeparatorChar, '/'))) {
                // The local copy is deleted once the remote file is open so the new file fully replaces it.
                if (File.Exists(_env.WebRootPath + path)) File.Delete(_env.WebRootPath + path);
                var f = new FileInfo(_env.WebRootPath + path);
                // Missing local folders are created so nested paths can be restored.
                if (!f.Directory.Exists) {
                    Logger.LogDebug("Creating target directory: {0}", f.Directory.FullName);
                    f.Directory.Create();
                }
                using (var fs = new FileStream(_env.WebRootPath + path, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true)) {
                    await stream.CopyToAsync(fs);
                    await stream.FlushAsync();
                    await fs.FlushAsync();
                    fs.Close();
                }
                stream.Close();
                Logger.LogDebug("File donwloaded: {0}", _env.WebRootPath + path);
            }
            return true;
        }

        /// <summary>
        /// Any failure, including a bad URL or login, is logged and turns into null, which
        /// TryConnect reports as false.
        /// </summary>
        private async Task<SeafSession> NewSession()
        {
            try {
                var url = new Uri(_seafile.Url, UriKind.Absolute);
                var login = _seafile.Login;
                var password = _seafile.Password.ToCharArray();
                return await SeafSession.Establish(url, login, password);
            }
            catch(Exception e) {
                Logger.LogError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first library whose name equals the configured one, or null; every public
        /// operation calls it again.
        /// </summary>
        private async Task<SeafLibrary> DefaultLibrary(SeafSession session)
        {
            return (await session.ListLibraries()).FirstOrDefault(x => x.Name == _seafile.Library);
        }

        public async Task<IEnumerable<string>> GetFilesAsync(string targetdir)
        {
            // Only file entries are returned; with no session or no matching library the result is
            // an empty list.
            if (_seafSession != null && await DefaultLibrary(_seafSession) is { } library)
                return (await _seafSession.ListDirectory(library, targetdir))
                    .Where(x => x.Type == DirEntryType.File)
                    .Select(s => s.Name)
                    .ToList();
            return new List<string>();
        }
        public async Task<IEnumerable<string>> GetFoldersAsync(string targetdir)
        {
            if (_seafSession != null && await DefaultLibrary(_seafSession) is { } library) 
                return (await _seafSession.ListDirectory(library, targetdir))
                    .Where(x => x.Type == DirEntryType.Dir)
                    .Select(s => s.Name)
                    .ToList();
            return new List<string>();
        }


        public async Task<bool> UploadFileAsync(string targetdir, string file)
        {
            var ret = false;
            if (_seafSession != null) {

                var lib = await DefaultLibrary(_seafSession);
                // For targetdir "img" and file "a.png" the path is "/img/a.png", stored remotely
                // in "/img" and read from WebRootPath + "/img/a.png".
                ret = lib != null && await Upload(_seafSession, lib, "/" + targetdir + "/" + file);
            }
            return ret;
        }

        public async Task<bool> DownloadFileAsync(string targetdir, string file)
        {
            var ret = false;
            if (_seafSession != null) {
                var lib = await DefaultLibrary(_seafSession);
                ret = lib != null && await Download(_seafSession, lib, "/" + targetdir + "/" + file);
            }
            return ret;
        }

        public async Task<bool> DeleteFileAsync(string targetdir, string file)
        {
            var ret = false;
            if (_seafSession != null) {
                var lib = await DefaultLibrary(_seafSession);
                ret = lib != null && await Delete(_seafSession, lib, "/" + targetdir + "/" + file);
            }
            return ret;
        }

        public void Dispose()
        {
            if (_seafSession != null) {
                _seafSession.Close();
                _seafSession = null;
            }
        }

        /// <summary>
        /// Opens a session only when none exists; if one is already open it returns false without
        /// changing it.
        /// </summary>
        public async Task<bool> TryConnect()
        {
            if (_seafSession == null){
                _seafSession = await NewSession();
                return _seafSession != null;
            }

            return false;
        }

        /// <summary>
        /// Closes the session through Dispose so the next TryConnect can open a new one.
        /// </summary>
        public Task<bool> Disconnect()
        {
            Dispose();
            return Task.FromResult(true);
        }
    }
}
