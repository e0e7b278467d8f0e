/*
 * Base entity shapes: a long key, the same key with a slug of at most 255 characters, and a Guid
 * key with such a slug.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Models
{
    public class AutoIncrementedEntity
    {
        [Key]
        public long Id { get; set; }
    }

    public class SlugableIntEntity : AutoIncrementedEntity
    {
        [StringLength(255)]
        public string Slug { get; set; }
    }

    public class SlugableEntity
    {
        [Key]
        public Guid Id { get; set; }
        [StringLength(255)]
        public string Slug { get; set; }
    }
}
