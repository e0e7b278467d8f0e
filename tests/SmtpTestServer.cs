/*
 * Runs a real SMTP server in the background so tests can send mail to it and then read what
 * arrived. The constructor picks a free loopback port and starts the server there with unsecured
 * login allowed. It registers a store that appends each received message, decoded as text, to the
 * public Messages queue, which tests inspect after sending. The server keeps running until Dispose
 * cancels the shared token.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace IxlaVo.AspNetCore.Tests
{
    /// <summary>
    /// An SMTP server on 127.0.0.1 for the mail tests: it accepts any login and keeps each
    /// message it is sent.
    /// </summary>
    public sealed class SmtpTestServer : IDisposable
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public int Port { get; }
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public SmtpTestServer()
        {
            // Port 0 lets the operating system choose a free port. The probe is stopped at once so
            // that the SMTP server can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication(true))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new Store(Messages));
            services.Add(new DelegatingUserAuthenticator((user, password) => true));
            // The start task is not awaited, so the constructor returns while the server keeps
            // listening until _stop is cancelled.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
        }

        public void Dispose()
        {
            _stop.Cancel();
        }

        private class Store : MessageStore
        {
            private readonly ConcurrentQueue<string> _messages;

            public Store(ConcurrentQueue<string> messages)
            {
                _messages = messages;
            }

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // ToArray joins the possibly multi-segment sequence into one array before it is
                // decoded as UTF-8. The Ok reply accepts the message.
                _messages.Enqueue(Encoding.UTF8.GetString(buffer.ToArray()));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }
    }
}
