/*
 * Holds a dated file path; both properties are marked Required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Services.Backup
{
    public class FileLog
    {
        [Required]
        public DateTime Date { get; set; }
        [Required]
        public string Path { get; set; }
    }
}
