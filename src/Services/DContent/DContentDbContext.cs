using System.Collections.Generic;
using IxlaVo.AspNetCore.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Used to handle DContent database tables.
    /// </summary>
    public class DContentDbContext : DbContext
    {
        #region Constructor
        /// <summary>
        /// DContent database context constructor
        /// </summary>
        /// <param name="options"></param>
        public DContentDbContext(DbContextOptions<DContentDbContext> options) : base(options)
        {
            // Runs on every context construction, so a missing database is created from this model
            // on first use. EnsureCreated does nothing if the database already exists and never
            // applies migrations, so later model changes need a separate schema update.
            Database.EnsureCreated();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Table for content types
        /// </summary>
        public DbSet<ContentType> ContentTypes { get; set; }

        /// <summary>
        /// Table used to store categories.
        /// </summary>
        public DbSet<Category> Categories { get; set; }

        /// <summary>
        /// Table use to store schemas
        /// </summary>
        public DbSet<Schema> Schemas { get; set; }

        /// <summary>
        /// Table used to store elements
        /// </summary>
        public DbSet<Element> Elements { get; set; }

        /// <summary>
        /// Table used to store contents
        /// </summary>
        public DbSet<Content> Contents { get; set; }

        /// <summary>
        /// Table used to store content and categories linking.
        /// </summary>
        public DbSet<ContentInCategory> ContentInCategories { get; set; }
        #endregion

        /// <summary>
        /// Titles is stored as one JSON text column. Reading deserializes the text and wraps the
        /// list in a new JsonObject, so changing the LocalizedValue shape changes what the stored
        /// JSON must look like.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Titles is one JSON text column.
            modelBuilder.Entity<Category>().Property(x => x.Titles).HasConversion(
                v => JsonConvert.SerializeObject(v.Object),
                v => new JsonObject<IEnumerable<LocalizedValue>>(JsonConvert.DeserializeObject<IEnumerable<LocalizedValue>>(v)));
        }
    }
}
