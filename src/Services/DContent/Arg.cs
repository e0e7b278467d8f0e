/*
 * Holds one name and value pair; NotMapped keeps Entity Framework from storing it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Services.DContent
{
    [NotMapped]
    public class Arg
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
