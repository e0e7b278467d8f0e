/*
 * Keeps one directory under the web root in step with a remote file store, in either direction, as
 * a background process. Backup or Restore stores the directory, options and mode in fields and
 * calls StartAsync. Execute then checks that the local directory exists, blocks on the matching
 * transfer and stops the process. Both transfers connect through IRemoteFileManager and match file
 * names in the directory itself by a left join. They copy only files missing on the receiving
 * side, can delete files the sending side lacks, and disconnect in a finally block. While a run is
 * in progress, a new one is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Thread;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxlaVo.AspNetCore.Services.Backup
{
    public class BackupManager : BackgroundProcess, IBackup
    {
        private readonly IWebHostEnvironment _env;
        private readonly ILogger<BackupManager> _logger;
        private readonly IRemoteFileManager _remote;
        /// <summary>
        /// Relative directory, used under the web root locally and as the folder path on the remote
        /// side; Execute and both transfers read it.
        /// </summary>
        private string _directory;
        private bool _recursive;
        /// <summary>
        /// When true, extra files on the receiving side are removed: remote files with no local
        /// match on backup, local files with no remote match on restore.
        /// </summary>
        private bool _delete;
        private enum OpMode
        {
            Backup,
            Restore
        }

        /// <summary>
        /// Set by Backup or Restore; Execute picks the transfer from it.
        /// </summary>
        private OpMode _mode;
        /// <summary>
        /// Resolved in Execute and then enumerated by both transfers.
        /// </summary>
        private DirectoryInfo _sourcedir;

        /// <summary>
        /// Publishes the base class flag; Backup and Restore return false while it is true.
        /// </summary>
        public bool InProgress => base.InProgress;

        public BackupManager(IWebHostEnvironment env, ILogger<BackupManager> logger, IRemoteFileManager remote)
        {
            _env = env;
            _logger = logger;
            _remote = remote;
        }

        public bool Backup(string path, bool recursive, bool delete)
        {
            // Returns before touching the fields, so the settings of a running job are not
            // overwritten.
            if (InProgress) return false;
            _directory = path;
            _recursive = recursive;
            _delete = delete;
            _mode = OpMode.Backup;
            // StartAsync is not awaited, so true means the run was started, not that it finished.
            StartAsync(default);
            return true;
        }

        public bool Restore(string path, bool recursive, bool delete)
        {
            if (InProgress) return false;
            _directory = path;
            _recursive = recursive;
            _delete = delete;
            _mode = OpMode.Restore;
            StartAsync(default);
            return true;
        }

        public void Cancel()
        {
            // Requests a stop without waiting for it to complete.
            StopAsync(default);
        }

        public override void Execute()
        {
            // For example, WebRootPath "/srv/www" and _directory "img" give "/srv/www/img".
            _sourcedir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _directory));
            if (!_sourcedir.Exists) {
                _logger.LogWarning($"Path {_sourcedir.FullName} not found");
                StopAsync(default);
                return;
            }
            switch (_mode) {
                case OpMode.Backup:
                    // Wait blocks until the transfer completes, so the StopAsync below runs only
                    // after all uploads or downloads.
                    DoBackup().Wait();
                    break;
                case OpMode.Restore:
                    DoRestore().Wait();
                    break;
            }
            // Stops the process once the transfers of the switch have finished.
            StopAsync(default);
        }

        private async Task DoBackup()
        {
            // TryConnect gives false both when no session can be opened and when one is already
            // open; either way nothing is transferred and Disconnect is not reached.
            if (!(await _remote.TryConnect())) return;
            try {
                var directories = await _remote.GetFoldersAsync(_directory);

                // Отправляем локальные файлы на сервер если их нет там
                var remotefiles = await _remote.GetFilesAsync(_directory);
                // Left join on name: local a, b against remote b, c yields only a for upload.
                var filestoupload = from l in _sourcedir.EnumerateFiles()
                                    join r in remotefiles on l.Name equals r into grp
                                    from g in grp.DefaultIfEmpty()
                                    select new {file = l, exists = g!=null}
                                    into x where !x.exists select x;
                foreach (var file in filestoupload) {
                    _logger.LogDebug($"Uploading file {file.file.Name}...");
                    // A failed upload is logged and the loop goes on with the next file.
                    if (!(await _remote.UploadFileAsync(_directory, file.file.Name))) {
                        _logger.LogError($"Can't upload file {file.file.Name}");
                    } else _logger.LogDebug($"Success upload of file {file.file.Name}");
                }
                // The remote list is fetched again after uploading, so files just sent match local
                // names and are kept; in the example above only c is deleted.
                if (_delete) {
                    // Удалаяем из удаленного каталога те файлы которых нет локально
                    var filestodelete = from r in await _remote.GetFilesAsync(_directory)
                                        join l in _sourcedir.EnumerateFiles() on r equals l.Name into grp
                                        from g in grp.DefaultIfEmpty()
                                        select new { file = r, delete = g == null }
                                            into x
                                            where x.delete
                                            select x;
                    foreach (var file in filestodelete) {
                        _logger.LogWarning($"Deleting remote file {file.file}...");
                        if (!await _remote.DeleteFileAsync(_directory, file.file)) {
                            _logger.LogError($"Can't delete remote file {file.file}");
                        }
                        else _logger.LogWarning($"Success deleted remote file {file.file}");
                    }
                }
            } catch (Exception e) {
                // Any exception ends the rest of the run; the finally block still closes the
                // session.
                _logger.LogError($"Backup of {_directory} stopped: {e.Message}");
            } finally {
                await _remote.Disconnect();
            }
        }

        private async Task DoRestore()
        {
            if (!(await _remote.TryConnect())) return;
            try {
                // Скачиваем файлы из удаленного каталога в случае если их нет локально
                var filestoupload = from r in await _remote.GetFilesAsync(_directory)
                                    join l in _sourcedir.EnumerateFiles() on r equals l.Name into grp
                                    from g in grp.DefaultIfEmpty()
                                    select new { file = r, exists = g!=null }
                                        into x
                                        where !x.exists
                                        select x;
                foreach (var file in filestoupload) {
                    _logger.LogDebug($"Downloading file {file.file}...");
                    if (!(await _remote.DownloadFileAsync(_directory, file.file))) {
                        _logger.LogError($"Can't download file {file.file}");
                    } else _logger.LogDebug($"Success download of file {file.file}");
                }

                if (_delete) {
                    // Если имеется флаг удалить, то удаляем локальные файлы которых нет на сервере.
                    // Listed after downloading, so every remote file is already local and is matched
                    // here.
                    var remotefiles = await _remote.GetFilesAsync(_directory);
                    var filestodelete = from l in _sourcedir.EnumerateFiles()
                                        join r in remotefiles on l.Name equals r into grp
                                        from g in grp.DefaultIfEmpty()
                                        select new { file = l, delete = g == null }
                                            into x
                                            where x.delete
                                            select x;
                    foreach (var file in filestodelete) {
                        _logger.LogWarning($"Deleting local file {file.file.Name}...");
                        try {
                            // Each deletion has its own try, so one locked or missing file does
                            // not stop the others.
                            file.file.Delete();
                            _logger.LogWarning($"Success deleted local file {file.file.Name}");
                        } catch (Exception e) {
                            _logger.LogError($"Can't delete local file {file.file.Name}: {e.Message}");
                        }
                    }
                }
            } catch (Exception e) {
                _logger.LogError($"Restore of {_directory} stopped: {e.Message}");
            } finally {
                await _remote.Disconnect();
            }
        }
    }
}
