/*
 * An EF Core context holding string key/value pairs keyed by Key, with Value required; the
 * constructor calls EnsureCreated so the table exists before use.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Services.KeyValue
{
    public class KeyValueDbContext : DbContext
    {
        public KeyValueDbContext(DbContextOptions<KeyValueDbContext> options) : base(options) {
            this.Database.EnsureCreated();
        }
        public DbSet<KeyValue> KeyValues { get; set; }
    }
    public class KeyValue
    {
        [Key]
        public string Key { get; set; }
        [Required]
        public string Value { get; set; }
    }
}
