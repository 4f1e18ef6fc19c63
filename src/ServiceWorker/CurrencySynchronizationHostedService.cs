/*
 * Runs a currency synchronization once at startup and then every day on a thread-pool timer. Each
 * run opens a DI scope and takes both singleton context factories and a logger from it. It hands
 * them to a new CurrencySynchronizationRepository and blocks until UpdateCurrenciesFromSource
 * finishes. Failures are logged, and the timer keeps its schedule.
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
    public class CurrencySynchronizationHostedService : IHostedService, IDisposable
    {
        private int executionCount = 0;
        private Timer _timer = null!;
        private ILogger<CurrencySynchronizationHostedService> Logger;
        private IServiceScopeFactory ServiceScopeFactory;

        public CurrencySynchronizationHostedService(IServiceScopeFactory serviceScopeFactory, ILogger<CurrencySynchronizationHostedService> logger)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Logger = logger;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            // A due time of zero fires the first run right after StartAsync returns. The one-day
            // period counts from that start, not from when a run ends, and the timer does not wait
            // for a running callback.
            _timer = new Timer(SynchronizeCurrencies, null, TimeSpan.Zero,
                TimeSpan.FromDays(1));

            return Task.CompletedTask;
        }

        private void SynchronizeCurrencies(object? state)
        {
            try
            {
                Logger.LogInformation("Begin currencies synchronization");
                using (var scope = ServiceScopeFactory.CreateScope())
                {
                    var dbContextFactoryBiding = scope.ServiceProvider.GetService<IDbContextFactory<BidingContext>>();
                    var dbContextFactory = scope.ServiceProvider.GetService<IDbContextFactory<Database.Model.Context>>();
                    var logger = scope.ServiceProvider.GetService<ILogger<CurrencySynchronizationRepository>>();
                    CurrencySynchronizationRepository currencySynchronization = new(dbContextFactory, dbContextFactoryBiding, logger);
                    // Wait blocks this timer thread; a failed task surfaces as an
                    // AggregateException caught below, so one bad run never stops later ones.
                    currencySynchronization.UpdateCurrenciesFromSource().Wait();
                    Logger.LogInformation("Currencies synchronization succeded");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Throw exception during currencies synchronization");
            }
        }
        private void DoWork(object? state)
        {
            var count = Interlocked.Increment(ref executionCount);
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            // An infinite due time halts further firings but does not wait for a callback that is
            // already running.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
