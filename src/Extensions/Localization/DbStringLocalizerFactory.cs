/*
 * Hands the localization framework DbStringLocalizer instances, ignoring the resource type, base
 * name and location it passes, so every caller reads the same database-backed strings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System;

namespace IxlaVo.AspNetCore.Extensions.Localization
{
    public class DbStringLocalizerFactory: IStringLocalizerFactory
    {
        private readonly IMemoryCache _cache;
        private readonly IConfiguration _configuration;

        public DbStringLocalizerFactory(
            IConfiguration configuration,
            IMemoryCache cache)
        {
            _configuration = configuration;
            _cache = cache;
        }

        public IStringLocalizer Create(Type resourceSource)
        {
            return CreateStringLocalizer();
        }

        public IStringLocalizer Create(string baseName, string location)
        {
            return CreateStringLocalizer();
        }

        private IStringLocalizer CreateStringLocalizer()
        {
            // Each call opens a new LocalizationDbContext on the MySQL connection string named
            // DefaultConnection, while every localizer shares the injected memory cache, so cached
            // strings outlive the instance that loaded them.
            var connectionString = _configuration.GetConnectionString("DefaultConnection");
            var optionsBuilder = new DbContextOptionsBuilder<LocalizationDbContext>();
            optionsBuilder.UseMySql(connectionString);
            var dbContext = new LocalizationDbContext(optionsBuilder.Options);
            return new DbStringLocalizer(dbContext, _cache);
        }
    }
}
