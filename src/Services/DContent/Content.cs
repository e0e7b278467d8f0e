/*
 * Defines a content item with its type, tags, SEO data and enabled flag, linked to its elements
 * and category memberships, and lets callers find an element by its schema slug.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using IxlaVo.AspNetCore.Models;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class Content : SlugableIntEntity
    {
        [ForeignKey(nameof(ContentType))]
        public long ContentTypeId { get; set; }

        [StringLength(255)]
        public string Description { get; set; }

        [Required]
        public bool Enabled { get; set; }        

        [StringLength(1024)]
        public string Tags { get; set; }

        /// <summary>
        /// Сериализованные SEO-данные. Localizable.
        /// </summary>
        [StringLength(2048)]
        public string Seo { get; set; }

        /// <summary>
        /// Not stored in the database, so it holds only what is set on the object in memory.
        /// </summary>
        [NotMapped]
        public long Index { get; set; }

        public virtual IList<Element> Elements { get; set; }

        public virtual ContentType ContentType { get; set; }

        public virtual IList<ContentInCategory> ContentInCategories { get; set; }

        /// <summary>
        /// Возвращает первый элемент по slug схемы
        /// внутри сущности Content. Если элементы содержимого не подгружены - возвращает null.
        /// </summary>
        public Element GetElement (string schemaSlug)
        {
            if(Elements == null)
            {
                return null;
            }

            // Each loaded element's Schema has to be loaded too, since its Slug is read for the
            // comparison.
            return Elements
                .FirstOrDefault(x => x.Schema.Slug == schemaSlug);
        }
    }
}
