/*
 * Links one content to one category with a priority that orders contents within that category.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using IxlaVo.AspNetCore.Models;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class ContentInCategory : AutoIncrementedEntity
    {
        [ForeignKey(nameof(Content))]
        public long ContentId { get; set; }

        [ForeignKey(nameof(Category))]
        public long CategoryId { get; set; }

        /// <summary>
        /// CategoryManager keeps these as 1..n within a category.
        /// </summary>
        [Required]
        public long Priority { get; set; }

        public virtual Content Content { get; set; }
        public virtual Category Category { get; set; }
    }
}
