/*
 * Sends tag-request totals every hour, starting as soon as the host starts the service. Each tick
 * builds a TagRequestsAggregationRepository from a new scope's context factories and logger. It
 * runs GenerateAndSaveTagRequests(0) and waits synchronously. Errors are logged rather than
 * rethrown, so the schedule continues.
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
    public class SendTagRequestsHostedService : IHostedService, IDisposable
    {
        private int executionCount = 0;
        private Timer _timer = null!;
        private ILogger<SendTagRequestsHostedService> Logger;

        private IServiceScopeFactory ServiceScopeFactory;

        public SendTagRequestsHostedService(IServiceScopeFactory serviceScopeFactory, ILogger<SendTagRequestsHostedService> logger)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Logger = logger;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            // A zero due time triggers one run at startup. After that the timer fires every hour
            // on a pool thread, even if the previous run is still going.
            _timer = new Timer(SendTagRequests, null, TimeSpan.Zero,
                TimeSpan.FromHours(1));

            return Task.CompletedTask;
        }

        private void SendTagRequests(object? state)
        {
            try
            {
                Logger.LogInformation("Begin sending tag requests");
                // A new scope per tick keeps scoped services from living across runs, while the
                // singleton context factories are shared.
                using (var scope = ServiceScopeFactory.CreateScope())
                {
                    var dbContextFactoryBiding = scope.ServiceProvider.GetService<IDbContextFactory<BidingContext>>();
                    var dbContextFactory = scope.ServiceProvider.GetService<IDbContextFactory<Database.Model.Context>>();
                    var logger = scope.ServiceProvider.GetService<ILogger<TagRequestsAggregationRepository>>();
                    TagRequestsAggregationRepository tagRequestsAggregationRepository = new(dbContextFactory, dbContextFactoryBiding, logger);
                    // The blocking Wait keeps the success log after the upload; a failure throws
                    // an AggregateException into the catch.
                    tagRequestsAggregationRepository.GenerateAndSaveTagRequests(0).Wait();
                    Logger.LogInformation("Sending tag requests succeded");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error during tag requests sending");
            }
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            // Halts future ticks without waiting for a running upload.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
