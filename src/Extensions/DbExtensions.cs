using Microsoft.EntityFrameworkCore;

namespace IxlaVo.AspNetCore.Extensions
{
    public static class DbExtensions
    {
        private static ServerVersion _serverVersion;

        /// <summary>
        /// MySQL or MariaDB with the server version read once from the first connection.
        /// </summary>
        public static TBuilder UseMySql<TBuilder>(this TBuilder builder, string connectionString) where TBuilder : DbContextOptionsBuilder
        {
            _serverVersion ??= ServerVersion.AutoDetect(connectionString);
            builder.UseMySql(connectionString, _serverVersion);
            return builder;
        }
    }
}
