/*
 * Registers the image repository and image builder as singletons, then schedules a startup task
 * that sets the builder's interval to 60 seconds and starts it.
 */
using Hang.TaskScheduler.Options;
using IxlaVo.AspNetCore.Services.Images;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace IxlaVo.AspNetCore.Builder
{
    public static class ImagesService
    {
        public static void AddImagesService(this IServiceCollection services)
        {
            services.AddSingleton<IImages, SiteImageRepository>();
            services.AddSingleton<ImagesBuilderService>();

            // The builder is resolved from a provider built at this point, so the startup lambda
            // captures this particular instance.
            var provider = services.BuildServiceProvider();
            var imagebuilder = provider.GetService<ImagesBuilderService>();

            services.AddHangTaskScheduler(options =>
            {
                options.AddStartupTask(() =>
                {
                    imagebuilder.EverySeconds = 60;
                    // Started with a default token, so it has no cancellation signal.
                    imagebuilder.StartAsync(default(CancellationToken));
                }, 0);
            });
        }
    }
}
