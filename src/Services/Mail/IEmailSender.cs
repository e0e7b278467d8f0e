/*
 * Contract for sending mail through a given mailbox to one or many recipients, with optional
 * attachments and send time, and for switching sending on or off.
 */
using System;

namespace IxlaVo.AspNetCore.Services.Mail
{
    public interface IEmailSender
    {
        string ConfigKey { get; }

        void SendEmail(MailConfiguration mailbox, string targetEmail, string subject, string message
            , string[] attachmentFiles = null, DateTime? dateToSend = null);

        void SendEmail(MailConfiguration mailbox, string[] targetEmail, string subject, string message
            , string[] attachmentFiles = null, DateTime? dateToSend = null);

        /// <summary>
        /// Takes an interval in seconds and a folder for eml files.
        /// </summary>
        void Enable(int seconds, string emlfolder);

        void Disable();

        bool IsEnabled();
    }
}
