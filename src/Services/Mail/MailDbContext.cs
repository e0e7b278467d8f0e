/*
 * EF Core context over stored mail rows; constructing it creates the database if it does not yet
 * exist.
 */
using Microsoft.EntityFrameworkCore;

namespace IxlaVo.AspNetCore.Services.Mail
{
    public class MailDbContext : DbContext
    {
        public MailDbContext(DbContextOptions<MailDbContext> options) : base(options)
        {
            Database.EnsureCreated();
        }
        public DbSet<MailStore> MailStores { get; set; }
    }
}
