// Stand-in for the Hang.TaskScheduler package, which NuGet does not serve here: AddStartupTask
// collects tasks from every AddHangTaskScheduler call, and one hosted service runs them, in
// their order, when the host starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Hang.TaskScheduler.Options
{
    public class TaskSchedulerOptions
    {
        internal List<(Action Task, int Order)> StartupTasks { get; } = new List<(Action, int)>();

        public TaskSchedulerOptions AddStartupTask(Action task, int order)
        {
            StartupTasks.Add((task, order));
            return this;
        }
    }

    public static class TaskSchedulerServiceCollectionExtensions
    {
        public static IServiceCollection AddHangTaskScheduler(this IServiceCollection services, Action<TaskSchedulerOptions> configure)
        {
            var options = services.FirstOrDefault(x => x.ServiceType == typeof(TaskSchedulerOptions))?.ImplementationInstance as TaskSchedulerOptions;
            if (options == null)
            {
                options = new TaskSchedulerOptions();
                services.AddSingleton(options);
                services.AddHostedService<StartupTaskRunner>();
            }
            configure(options);
            return services;
        }
    }

    internal class StartupTaskRunner : IHostedService
    {
        private readonly TaskSchedulerOptions _options;

        public StartupTaskRunner(TaskSchedulerOptions options)
        {
            _options = options;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var task in _options.StartupTasks.OrderBy(x => x.Order))
                task.Task();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
