/*
 * A string key/value pair whose key is limited to 1024 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Services.Localizer
{
    public class ResourceItem
    {
        [StringLength(1024)]
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
