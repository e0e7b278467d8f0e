/*
 * Registers a single shared remote file manager and a single shared backup manager, so every
 * consumer gets the same instances.
 */
using IxlaVo.AspNetCore.Services.Backup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxlaVo.AspNetCore.Builder
{
    public static class BackupService
    {
        public static void AddBackupService(this IServiceCollection services)
        {
            services.AddSingleton<IRemoteFileManager, SeafileClient>();
            services.AddSingleton<IBackup, BackupManager>();
        }
    }
}
