/*
 * Entity for a content category, bound to one ContentType through the ContentTypeId foreign key
 * and to content through ContentInCategory rows.
 */
using System.Collections.Generic;
using IxlaVo.AspNetCore.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class Category : SlugableIntEntity
    {
        [ForeignKey("ContentType")]
        public long ContentTypeId { get; set; }

        /// <summary>
        /// NotMapped, so Required and StringLength still validate it but it is never stored; Titles
        /// is the persisted form.
        /// </summary>
        [Required, StringLength(255), NotMapped]
        public string Title { get; set; }
        [Required]
        public JsonObject<IEnumerable<LocalizedValue>> Titles { get; set; }

        [Required]
        public bool Static { get; set; }
        [Required]
        public bool Enabled { get; set; }

        public string Filter { get; set; }
        public virtual ContentType ContentType { get; set; }
        public virtual IList<ContentInCategory> ContentInCategories { get; set; }
    }
}
