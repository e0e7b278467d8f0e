/*
 * Registers the mail sender as a singleton and schedules a startup task that sets the sender's
 * retry interval and starts it.
 */
using Hang.TaskScheduler.Options;
using IxlaVo.AspNetCore.Services.KeyValue;
using IxlaVo.AspNetCore.Services.Mail;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace IxlaVo.AspNetCore.Builder
{
    public static class MailService
    {
        public static void AddMailService(this IServiceCollection services)
        {
            services.AddSingleton<MailSenderService>();

            var provider = services.BuildServiceProvider();
            var mailer = provider.GetService<MailSenderService>();

            // The config is read once, at registration time, from the key-value store under the
            // "mailsender" key, so later changes to that key are not picked up.
            var kv = provider.GetService<IKeyValueRepo>();
            var conf = kv.GetValue<MailSenderConfig>("mailsender");

            services.AddHangTaskScheduler(options =>
            {
                options.AddStartupTask(() =>
                {
                    // If no stored config exists, the interval falls back to RetrySeconds from
                    // MailSenderConfig.Default.
                    mailer.EverySeconds = conf == null ? MailSenderConfig.Default.RetrySeconds : conf.RetrySeconds;
                    mailer.StartAsync(default(CancellationToken));
                }, 0);
            });
        }
    }
}
