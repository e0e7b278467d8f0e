/*
 * Row for a stored mail: a database-generated Id, a required mailbox, message and creation time,
 * plus an optional scheduled send time, an actual send time and status text.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxlaVo.AspNetCore.Services.Mail
{
    public class MailStore
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        [Required]
        public string Mailbox { get; set; }
        [Required]
        public string Message { get; set; }
        [Required]
        public DateTime CreateDate { get; set; }
        public DateTime? DateToSend { get; set; }
        public DateTime? SentDate { get; set; }
        public string StatusDescription { get; set; }
    }
}
