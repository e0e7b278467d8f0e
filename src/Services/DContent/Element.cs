using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using IxlaVo.AspNetCore.Models;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Represent the value of a schema field for a specific <see cref="Content" />
    /// </summary>
    public class Element : AutoIncrementedEntity
    {
        /// <summary>
        /// The ID of the schema associated with this element
        /// </summary>
        [ForeignKey("Schema")]
        public long SchemaId { get; set; }

        /// <summary>
        /// The ID of the content associated with this element 
        /// </summary>
        [ForeignKey("Content")]
        public long ContentId { get; set; }

        /// <summary>
        /// The language of the element 
        /// </summary>
        [Required]
        [StringLength(2)]
        public string Lang { get; set; }

        /// <summary>
        /// The value of the element 
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Not stored in the table: a value set here is lost on save and is zero on every loaded
        /// element.
        /// </summary>
        [NotMapped]
        public int Priority { get; set; }

        /// <summary>
        /// The associated schema to this element
        /// </summary>
        public virtual Schema Schema { get; set; }

        /// <summary>
        /// The associated content to this element
        /// </summary>
        public virtual Content Content { get; set; }
    }
}
