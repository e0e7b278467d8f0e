/*
 * Drains the mail queue written by EmailSender. On each Execute run it opens a DI scope, loads the
 * "mailsender" config (saving the default if none exists), and, when sending is enabled, sends
 * every .eml file in the queue directory whose Date is not in the future. Each file is deleted
 * only after its send succeeds. Any file that fails is logged and left in place for a later run.
 * SMTP settings come from IOptions<MailConfiguration>, and SendAsync opens a new connection for
 * each message.
 */
using MailKit.Net.Smtp;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using System.IO;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Services.KeyValue;
using IxlaVo.AspNetCore.Thread;
using System;
using MailKit.Security;

namespace IxlaVo.AspNetCore.Services.Mail
{
    public class MailSenderService : BackgroundProcess
    {
        private IKeyValueRepo _keys;
        private MailConfiguration _mailConfiguration;
        private readonly IWebHostEnvironment _env;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ILogger<MailSenderService> _logger;

        public MailSenderService(IServiceScopeFactory serviceScopeFactory, IWebHostEnvironment env, ILogger<MailSenderService> logger)
        {
            _serviceScopeFactory = serviceScopeFactory;
            _env = env;
            _logger = logger;
        }

        public async override void Execute()
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                // Both services are resolved from this run's scope and used only inside this using
                // block. The fields are overwritten on the next run.
                _keys = scope.ServiceProvider.GetService<IKeyValueRepo>();
                _mailConfiguration = scope.ServiceProvider.GetService<IOptions<MailConfiguration>>().Value;


                var config = _keys.GetValue<MailSenderConfig>("mailsender");
                if (config == null)
                {
                    config = MailSenderConfig.Default;
                    // Saving the default on the first run gives later runs and EmailSender the
                    // same stored settings.
                    _keys.AddOrUpdate<MailSenderConfig>("mailsender", config);
                }

                if (config.Enabled)
                {
                    var directory = new DirectoryInfo(Path.Combine(_env.ContentRootPath, config.QueuePath));

                    // A missing directory means nothing has been queued yet; EmailSender creates
                    // it when it writes the first message.
                    if (directory.Exists)
                    {
                        var files = directory.GetFiles("*.eml");

                        // Files are sent one at a time, and each send is awaited before the next
                        // file is loaded.
                        foreach (var file in files)
                        {
                            try
                            {
                                var msg = MimeMessage.Load(file.FullName);
                                // A message dated later waits for a run after its send date.
                                if (msg.Date > DateTimeOffset.Now) continue;

                                _logger.LogWarning("Sending " + file.FullName);
                                await SendAsync(_mailConfiguration, msg);

                                // The delete comes after the send, so a send that throws keeps the
                                // file for retry. A delete that fails after a successful send
                                // causes the message to be sent again on the next run.
                                file.Delete();
                            }
                            catch (Exception ex)
                            {
                                // Only the exception message is logged, and the loop moves on to
                                // the next file.
                                _logger.LogError(ex.Message);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Each message gets its own client: connect, authenticate, send, then disconnect with
        /// QUIT, because true is passed to DisconnectAsync.
        /// </summary>
        private async Task SendAsync(MailConfiguration mailbox, MimeMessage msg)
        {
            using (var smtp = new SmtpClient())
            {
                // Auto stays in effect for port 25 and for any port not listed below.
                var socketOptions = SecureSocketOptions.Auto;

                // Port picks the TLS mode: 465 uses TLS from connect, 587 requires STARTTLS, other
                // ports let MailKit decide.
                switch (mailbox.Port)
                {
                    case 25:
                        socketOptions = SecureSocketOptions.Auto;
                        break;
                    case 587:
                        socketOptions = SecureSocketOptions.StartTls;
                        break;
                    case 465:
                        socketOptions = SecureSocketOptions.SslOnConnect;
                        // On port 465 the TLS versions offered are limited to 1.1 and 1.2.
                        smtp.SslProtocols = System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                        break;
                }

                // Removing XOAUTH2 stops AuthenticateAsync from choosing OAuth2, so the login and
                // password are sent with another mechanism the server offers.
                smtp.AuthenticationMechanisms.Remove("XOAUTH2");

                await smtp.ConnectAsync(mailbox.SmtpServer, mailbox.Port, socketOptions);
                // Authentication happens on every send, with credentials from MailConfiguration,
                // whatever the port.
                await smtp.AuthenticateAsync(mailbox.Login, mailbox.Password);

                await smtp.SendAsync(msg);
                await smtp.DisconnectAsync(true);
            }
        }
    }
}
