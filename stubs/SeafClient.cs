// Stand-in for the SeafClient library (a client of the Seafile file server), which NuGet does
// not serve here. A library is a folder under the folder that the session's URL names (a file:
// URL or a path); listings, uploads, downloads and deletes are real file work there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SeafClient.Types;

namespace SeafClient.Types
{
    public enum DirEntryType
    {
        File,
        Dir
    }

    public class SeafLibrary
    {
        public string Name { get; set; }
        internal string Root { get; set; }
    }

    public class SeafDirEntry
    {
        public string Name { get; set; }
        public DirEntryType Type { get; set; }
        internal string FullPath { get; set; }
    }
}

namespace SeafClient
{
    public class SeafSession
    {
        private readonly string _root;

        private SeafSession(string root)
        {
            _root = root;
        }

        /// <summary>
        /// In this stub the username and password are ignored, and the URL names a local folder
        /// that must exist. The real SeafClient signs in to a Seafile server over its web API to
        /// obtain an auth token.
        /// </summary>
        public static Task<SeafSession> Establish(Uri url, string username, char[] password)
        {
            var root = url.IsFile ? url.LocalPath : url.OriginalString;
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException($"Seafile stand-in: no folder {root}");
            return Task.FromResult(new SeafSession(root));
        }

        public Task<IList<SeafLibrary>> ListLibraries()
        {
            IList<SeafLibrary> libraries = new DirectoryInfo(_root).EnumerateDirectories()
                .Select(d => new SeafLibrary { Name = d.Name, Root = d.FullName })
                .ToList();
            return Task.FromResult(libraries);
        }

        /// <summary>
        /// A folder that does not exist lists as empty.
        /// </summary>
        public Task<IList<SeafDirEntry>> ListDirectory(SeafLibrary library, string path)
        {
            var dir = new DirectoryInfo(Local(library, path));
            IList<SeafDirEntry> entries = new List<SeafDirEntry>();
            if (dir.Exists)
            {
                foreach (var entry in dir.EnumerateFileSystemInfos())
                {
                    entries.Add(new SeafDirEntry
                    {
                        Name = entry.Name,
                        Type = entry is DirectoryInfo ? DirEntryType.Dir : DirEntryType.File,
                        FullPath = entry.FullName
                    });
                }
            }
            return Task.FromResult(entries);
        }

        public async Task<bool> UploadSingle(SeafLibrary library, string parentDirectory, string targetDirectory, string fileName, Stream content)
        {
            var dir = Local(library, parentDirectory + "/" + targetDirectory);
            Directory.CreateDirectory(dir);
            using (var file = File.Create(Path.Combine(dir, fileName)))
            {
                await content.CopyToAsync(file);
            }
            return true;
        }

        public Task<Stream> DownloadFile(SeafLibrary library, string path)
        {
            Stream stream = File.OpenRead(Local(library, path));
            return Task.FromResult(stream);
        }

        public Task<bool> DeleteFile(SeafDirEntry entry)
        {
            return Task.FromResult(Delete(entry.FullPath));
        }

        public Task<bool> DeleteFile(SeafLibrary library, string path)
        {
            return Task.FromResult(Delete(Local(library, path)));
        }

        /// <summary>
        /// The library's own root folder is never deleted.
        /// </summary>
        public Task<bool> DeleteDirectory(SeafLibrary library, string path)
        {
            var dir = Local(library, path);
            if (Path.GetFullPath(dir) == Path.GetFullPath(library.Root) || !Directory.Exists(dir))
                return Task.FromResult(false);
            Directory.Delete(dir, true);
            return Task.FromResult(true);
        }

        public void Close()
        {
        }

        private static bool Delete(string file)
        {
            if (!File.Exists(file))
                return false;
            File.Delete(file);
            return true;
        }

        private static string Local(SeafLibrary library, string path)
        {
            var parts = (path ?? string.Empty).Split('/', '\\').Where(x => x.Length > 0).ToArray();
            return Path.Combine(new[] { library.Root }.Concat(parts).ToArray());
        }
    }
}
