/*
 * Entity for one localized key-value pair, with a key of at most 1024 characters, linked to its
 * owning culture by the CultureId foreign key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Extensions.Localization
{
    public class Resource
    {
        [Key]
        public int Id { get; set; }

        [StringLength(1024)]
        public string Key { get; set; }

        public string Value { get; set; }

        [ForeignKey("Culture")]
        public int CultureId { get; set; }
        public virtual Culture Culture { get; set; }
    }
}
