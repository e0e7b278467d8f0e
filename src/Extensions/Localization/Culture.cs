/*
 * Entity for a culture: its key, a name of at most eight characters, and the resources belonging
 * to it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Extensions.Localization
{
    public class Culture
    {
        [Key]
        public int Id { get; set; }

        [StringLength(8)]
        public string Name { get; set; }

        public virtual IList<Resource> Resources { get; set; }
    }
}
