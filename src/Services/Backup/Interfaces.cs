/*
 * Declares two contracts. IBackup backs up or restores a path, optionally recursively and with
 * deletion, and reports success as a bool; it also exposes an in-progress flag and a cancel.
 * IRemoteFileManager is a disposable async client that connects, lists files and folders,
 * transfers and deletes files in a target directory.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxlaVo.AspNetCore.Services.Backup
{
    /// <summary>
    /// Can be used to implement backup/restore of files.
    /// </summary>
    public interface IBackup
    {
        bool Backup(string path, bool recursive, bool delete);

        bool Restore(string path, bool recursive, bool delete);

        bool InProgress { get; }

        void Cancel();
    }

    public interface IRemoteFileManager : System.IDisposable
    {
        Task<bool> TryConnect();
        Task<IEnumerable<string>> GetFilesAsync(string targetdir);
        Task<IEnumerable<string>> GetFoldersAsync(string targetdir);
        Task<bool> UploadFileAsync(string targetdir, string file);
        Task<bool> DownloadFileAsync(string targetdir, string file);
        Task<bool> DeleteFileAsync(string targetdir, string file);
        Task<bool> Disconnect();
    }
}
