using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using IxlaVo.AspNetCore.Models;

namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Schema definition used to create a form 
    /// for editing/showing contents
    /// </summary>
    public class Schema : SlugableIntEntity
    {
        #region Public Properties
        /// <summary>
        /// ID of the content type this schema is associated with
        /// </summary>
        [ForeignKey("ContentType")]
        public long ContentTypeId { get; set; }

        /// <summary>
        /// This is the schema name: ie. title, link, image, description, etc..
        /// </summary>
        [Required]
        [StringLength(255)]
        public string Name { get; set; }

        /// <summary>
        /// This is the type of element to use for editing/showing the content: could be one of string, 
        /// markdown, image, excerpt, etc...
        /// </summary>
        [Required]
        [StringLength(255)]
        public string Element { get; set; }

        /// <summary>
        /// Serialize args for this element, for use in the page to show a text editor, an upload box, etc...
        /// </summary>
        [Required]
        public string ElementArgs { get; set; }

        /// <summary>
        /// This is used to enable or disable this element in the form
        /// </summary>
        [Required]
        public bool Enabled { get; set; }

        /// <summary>
        /// This is used to decide the position of this element in the form
        /// </summary>
        [Required]
        [Range(1, 99999)]
        public int Priority { get; set; }

        /// <summary>
        /// Not stored: it is zero on load and lost on save.
        /// </summary>
        [NotMapped]
        public long ElementId { get; set; }
        #endregion
        #region Public Methods
        /// <summary>
        /// Method used to get args for this element for use in the page to show a text 
        /// editor, an uplaod box, etc...
        /// </summary>
        public IEnumerable<Arg> GetArgs()
        {
            // ElementArgs must be a JSON array of Arg, and malformed JSON throws. The text "null"
            // deserializes to null, which becomes an empty list.
            var all =  JsonConvert.DeserializeObject<IEnumerable<Arg>>(ElementArgs);
            if ( all == null )
                return new List<Arg>();
            return all;
        }
        #endregion

        /// <summary>
        /// Matching is case-sensitive and limited to these six strings, so "On", "yes" and null all
        /// count as false.
        /// </summary>
        private string[] TrueItems => new string[] {"1", "ON", "on", "true", "True", "TRUE"};

        /// <summary>
        /// Only "boolean" elements are changed, and they always become "on" or "off". Every other
        /// element returns the value unchanged, including null.
        /// </summary>
        public string ParseValue(string value) {
            if ( Element == "boolean") {
                if ( TrueItems.Contains(value) ) {
                    return "on";
                }else {
                    return "off";
                }
            }
            return value;
        }

        #region Public/Private Properties
        /// <summary>
        /// Associated conten type to this schema
        /// </summary>
        public virtual ContentType ContentType { get; set; }

        /// <summary>
        /// Associated elements to this schema
        /// </summary>
        public virtual IList<Element> Elements { get; set; }

        #endregion


    }
}
