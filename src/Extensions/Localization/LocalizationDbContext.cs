/*
 * EF Core context for the Cultures and Resources tables; its constructor calls EnsureCreated,
 * which creates the database and schema if the database does not yet exist.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace IxlaVo.AspNetCore.Extensions.Localization
{
    public class LocalizationDbContext : DbContext
    {
        public LocalizationDbContext(DbContextOptions<LocalizationDbContext> options) : base(options) 
        {
            Database.EnsureCreated();
        }

        public DbSet<Culture> Cultures { get; set; }
        public DbSet<Resource> Resources { get; set; }
    }
}
