/*
 * An EF Core context with one table of Image rows; the constructor runs EnsureCreated, so the
 * schema is created when the context is first built.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class GalleryDbContext : DbContext
    {
        public GalleryDbContext(DbContextOptions<GalleryDbContext> options) : base(options) {
            this.Database.EnsureCreated();
        }
        public DbSet<Image> Images { get; set; }
    }
}
