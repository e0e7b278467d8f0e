/*
 * Base for periodic jobs with the StartAsync and StopAsync shape of a hosted service. Starting
 * launches a loop on the thread pool and returns at once; stopping cancels a token that is linked
 * to the start token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaVo.AspNetCore.Thread
{
    /// <summary>
    /// Runs Execute once started, then again every EverySeconds seconds until stopped.
    /// </summary>
    public abstract class BackgroundProcess
    {
        private CancellationTokenSource _stopping;

        public int EverySeconds { get; set; }
        public bool InProgress { get; private set; }

        public abstract void Execute();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Linking the tokens lets either the caller's token or StopAsync end the loop.
            _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            InProgress = true;
            var token = _stopping.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Execute runs before the first delay, so work starts immediately. Each later
                    // run starts EverySeconds after the previous one ends: with 60 seconds and a
                    // 5-second Execute, runs start at 0, 65 and 130 seconds.
                    Execute();
                    try
                    {
                        // Cancellation during the delay throws and is caught below. The loop
                        // condition then sees the cancelled token and exits.
                        await Task.Delay(TimeSpan.FromSeconds(EverySeconds), token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            });
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _stopping?.Cancel();
            InProgress = false;
            return Task.CompletedTask;
        }
    }
}
