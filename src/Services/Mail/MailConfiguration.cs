namespace IxlaVo.AspNetCore.Services.Mail
{
    /// <summary>
    /// The mailbox and SMTP server that queued messages are sent through, from settings.
    /// </summary>
    public class MailConfiguration
    {
        public string MailFrom { get; set; }
        public string SmtpServer { get; set; }
        public int Port { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Stored under the "mailsender" key: the queue folder, whether sending is on, and how often.
    /// </summary>
    public class MailSenderConfig
    {
        public string QueuePath { get; set; }
        public bool Enabled { get; set; }
        public int RetrySeconds { get; set; }

        /// <summary>
        /// What the sender seeds when nothing is stored: folder "eml", enabled, 60 seconds.
        /// </summary>
        public static MailSenderConfig Default => new MailSenderConfig { QueuePath = "eml", Enabled = true, RetrySeconds = 60 };
    }
}
