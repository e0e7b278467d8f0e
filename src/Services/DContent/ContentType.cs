using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using IxlaVo.AspNetCore.Models;
using Newtonsoft.Json;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Represent a content type model 
    /// </summary>
    public class ContentType : SlugableIntEntity
    {
        #region Public Properties
        /// <summary>
        /// Content type name ie. Event 
        /// </summary>
        [Required]
        [StringLength(255)]
        public string Name { get; set; }

        /// <summary>
        /// Content type description ie. This content type represent and event  
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Indicate if the content type can be used
        /// </summary>
        [Required]
        public bool Enabled { get; set; }

        /// <summary>
        /// A collection of all scema associated with the content type 
        /// </summary>
        public virtual IList<Schema> Schemas { get; set; }

        /// <summary>
        /// A collection of content using the content type 
        /// </summary>
        public virtual IList<Content> Contents { get; set; }

        /// <summary>
        /// A collection of category associated with the content type
        /// </summary>
        public virtual IList<Category> Categories { get; set; }
        #endregion
    }
}
