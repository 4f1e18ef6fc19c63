/*
 * Synchronizes site formats once when the service starts and then every hour. The timer callback
 * opens a DI scope and resolves both context factories and a SiteFormatSynchronizationRepository
 * logger. It builds the repository and blocks until UpdateSiteFormatsFromSource completes. Every
 * exception is logged inside the callback, so the timer keeps firing on schedule.
 */
using Biding.Database;
using Bidding.Tag.API.Database.SynchronizationRepository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bidding.Tag.API.ServiceWorker
{
    public class SiteFormatSynchronizationHostedService : IHostedService, IDisposable
    {
        private int executionCount = 0;
        private Timer _timer = null!;
        private ILogger<SiteFormatSynchronizationHostedService> Logger;
        private IServiceScopeFactory ServiceScopeFactory;

        public SiteFormatSynchronizationHostedService(IServiceScopeFactory serviceScopeFactory, ILogger<SiteFormatSynchronizationHostedService> logger)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Logger = logger;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            // A due time of zero runs the first sync at startup. The hourly period is fixed from
            // the start, and the timer begins a new run even while one is still in progress.
            _timer = new Timer(SynchronizeTheMoneytizer, null, TimeSpan.Zero,
                TimeSpan.FromHours(1));

            return Task.CompletedTask;
        }

        private void SynchronizeTheMoneytizer(object? state)
        {
            try
            {
                Logger.LogInformation("Begin tags synchronization");
                using (var scope = ServiceScopeFactory.CreateScope())
                {
                    var dbContextFactoryBiding = scope.ServiceProvider.GetService<IDbContextFactory<BidingContext>>();
                    var dbContextFactory = scope.ServiceProvider.GetService<IDbContextFactory<Database.Model.Context>>();
                    var logger = scope.ServiceProvider.GetService<ILogger<SiteFormatSynchronizationRepository>>();
                    SiteFormatSynchronizationRepository siteFormatSynchronization = new(dbContextFactory, dbContextFactoryBiding, logger);
                    // Wait makes the callback finish only after the update; a failure becomes an
                    // AggregateException that the catch handles.
                    siteFormatSynchronization.UpdateSiteFormatsFromSource().Wait();
                    Logger.LogInformation("Tags synchronization succeded");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Throw exception during tag synchronization");
            }
        }
        private void DoWork(object? state)
        {
            var count = Interlocked.Increment(ref executionCount);
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            // Setting an infinite due time stops further syncs; Dispose later releases the timer.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
