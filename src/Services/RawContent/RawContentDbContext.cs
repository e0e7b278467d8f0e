/*
 * EF Core context that holds page fragments and their per-url html rows.
 */
using IxlaVo.AspNetCore.Models;
using Microsoft.EntityFrameworkCore;

namespace IxlaVo.AspNetCore.Services.RawContent
{
    public class RawContentDbContext : DbContext
    {
        public RawContentDbContext(DbContextOptions<RawContentDbContext> options) : base(options)
        {
            // Runs on every construction. It creates the database and its tables when they are
            // absent and applies no migrations to an existing schema.
            Database.EnsureCreated();
        }

        public DbSet<Models.RawContent> RawContents { get; set; }
        public DbSet<PageContent> PageContents { get; set; }
    }
}
