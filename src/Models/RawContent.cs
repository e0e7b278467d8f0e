using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Models
{
    /// <summary>
    /// A page fragment in one language; Url, HtmlValue and Place carry one of its PageContents.
    /// </summary>
    public class RawContent : SlugableEntity
    {
        [StringLength(2)]
        public string Lang { get; set; }
        public string Description { get; set; }
        [NotMapped]
        public string Url { get; set; }
        [NotMapped]
        public string HtmlValue { get; set; }
        [NotMapped]
        public int Place { get; set; }

        public virtual IList<PageContent> PageContents { get; set; }
    }

    /// <summary>
    /// The fragment's html on one page url, or on every page for "*".
    /// </summary>
    public class PageContent : AutoIncrementedEntity
    {
        [ForeignKey(nameof(RawContent))]
        public Guid RawContentId { get; set; }
        [StringLength(1024)]
        public string Url { get; set; }
        public string Html { get; set; }
        public int Place { get; set; }

        public virtual RawContent RawContent { get; set; }
    }
}
