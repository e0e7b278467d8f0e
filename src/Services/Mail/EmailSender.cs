/*
 * Queues outgoing mail as .eml files on disk rather than sending it. Both SendEmail overloads
 * build a MimeMessage with an HTML body and optional file attachments, then hand it to Store,
 * which writes it into a queue directory under the content root. The queue path and the on/off
 * flag live in a MailSenderConfig saved under the key "mailsender" in the key-value repository,
 * which Enable and Disable write. A requested send date travels in the message's Date header,
 * which MailSenderService checks before sending.
 */
using System;
using System.IO;
using MimeKit;
using MailKit.Net.Smtp;
using IxlaVo.AspNetCore.Services.KeyValue;
using Microsoft.AspNetCore.Hosting;

namespace IxlaVo.AspNetCore.Services.Mail
{
    public class EmailSender: IEmailSender
    {
        private readonly IKeyValueRepo _keyValueRepo;
        private readonly IWebHostEnvironment _env;

        /// <summary>
        /// MailSenderService reads this same literal key, so the two must stay equal or they will
        /// use different settings.
        /// </summary>
        public string ConfigKey { get => "mailsender"; }

        public EmailSender(IKeyValueRepo keyValueRepo, IWebHostEnvironment env)
        {
            _keyValueRepo = keyValueRepo;
            _env = env;
        }

        /// <summary>
        /// The config is read on every call, and MailSenderConfig.Default is used when nothing is
        /// saved yet. Store does not check Enabled, so messages are queued even while sending is
        /// disabled.
        /// </summary>
        private void Store(MailConfiguration mailbox, MimeMessage msg, DateTime? dateToSend = null)
        {
            var config = _keyValueRepo.GetValue<MailSenderConfig>(ConfigKey) ?? MailSenderConfig.Default;
            // Overwriting Date is how scheduling works: with a date one hour ahead, the queue
            // worker skips the file on every run until that hour has passed.
            if (dateToSend.HasValue)
                msg.Date = dateToSend.Value;

            // DirectoryInfo.Create also makes any missing parent folders, so a nested QueuePath
            // works on first use.
            var directory = new DirectoryInfo( Path.Combine(_env.ContentRootPath, config.QueuePath));
            if (!directory.Exists)
                directory.Create();

            // A fresh Guid per file means two messages never overwrite each other. The name
            // carries no ordering.
            msg.WriteTo(Path.Combine(_env.ContentRootPath, config.QueuePath, $"{Guid.NewGuid()}.eml"));
        }

        /// <summary>
        /// MailboxAddress.Parse throws on an address it cannot parse, so a bad From or To address
        /// fails here and no file is written.
        /// </summary>
        public void SendEmail(MailConfiguration mailbox, string targetEmail, string subject, string message, string[] attachmentFiles = null, DateTime? dateToSend = null)
        {
            var mimeMessage = new MimeMessage();
            mimeMessage.From.Add(MailboxAddress.Parse(mailbox.MailFrom));
            mimeMessage.To.Add(MailboxAddress.Parse(targetEmail));

            var builder = new BodyBuilder();
            builder.HtmlBody = message;

            // Attachments.Add reads each file from disk while the message is built, so the
            // attachment files must exist when SendEmail is called.
            if (attachmentFiles != null)
                foreach (var file in attachmentFiles)
                    builder.Attachments.Add(file);

            mimeMessage.Body = builder.ToMessageBody();

            mimeMessage.Subject = subject;

            Store(mailbox, mimeMessage, dateToSend);
        }

        /// <summary>
        /// All addresses go into a single To list, so every recipient sees the others. An empty
        /// array still queues a message with no To address.
        /// </summary>
        public void SendEmail(MailConfiguration mailbox, string[] targetEmails, string subject, string message, string[] attachmentFiles = null, DateTime? dateToSend = null)
        {
            var mimeMessage = new MimeMessage();
            mimeMessage.From.Add(MailboxAddress.Parse(mailbox.MailFrom));
            foreach (var email in targetEmails)
                mimeMessage.To.Add(MailboxAddress.Parse(email));

            var builder = new BodyBuilder();
            builder.HtmlBody = message;

            if (attachmentFiles != null)
                foreach (var file in attachmentFiles)
                    builder.Attachments.Add(file);

            mimeMessage.Body = builder.ToMessageBody();

            mimeMessage.Subject = subject;

            Store(mailbox, mimeMessage, dateToSend);
        }

        /// <summary>
        /// Enable replaces the whole saved config, so earlier values are dropped. The shown code
        /// stores RetrySeconds but never reads it.
        /// </summary>
        public void Enable(int seconds, string emlfolder)
        {
            _keyValueRepo.AddOrUpdate<MailSenderConfig>(ConfigKey, new MailSenderConfig() { RetrySeconds = seconds, Enabled = true, QueuePath = emlfolder });
        }

        /// <summary>
        /// Only the flag changes; QueuePath and RetrySeconds are kept, and files already queued
        /// stay on disk unsent.
        /// </summary>
        public void Disable()
        {
            var config = _keyValueRepo.GetValue<MailSenderConfig>(ConfigKey);
            config.Enabled = false;
            _keyValueRepo.AddOrUpdate<MailSenderConfig>(ConfigKey, config);
        }

        public bool IsEnabled()
        {
            return _keyValueRepo.GetValue<MailSenderConfig>(ConfigKey).Enabled;
        }
    }
}
