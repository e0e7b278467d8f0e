/*
 * Gallery image entity; of its own properties Description, FileName and Width are stored, while
 * Height and ExistingWidths are NotMapped and kept only in memory.
 */
using IxlaVo.AspNetCore.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class Image : SlugableEntity
    {
        [StringLength(1024)]
        public string Description { get; set; }
        public string FileName { get; set; }
        public int Width { get; set; }
        [NotMapped]
        public int Height { get; set; }
        [NotMapped]
        public IEnumerable<int> ExistingWidths { get; set; }
    }
}
