/*
 * Aggregates and uploads response times every hour, the first time at startup. The callback
 * resolves both context factories and a ReponseTimeAggregationRepository logger from a fresh
 * scope, constructs the repository, and blocks on GenerateAndSaveResponsesTime(0). Exceptions are
 * caught and logged, leaving the timer running.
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
    public class SendResponseTimesHostedService : IHostedService, IDisposable
    {
        private int executionCount = 0;
        private Timer _timer = null!;
        private ILogger<SendResponseTimesHostedService> Logger;

        private IServiceScopeFactory ServiceScopeFactory;

        public SendResponseTimesHostedService(IServiceScopeFactory serviceScopeFactory, ILogger<SendResponseTimesHostedService> logger)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Logger = logger;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            // TimeSpan.Zero makes the first tick happen immediately. Later ticks follow hourly
            // from the start no matter how long a run took, so slow runs can overlap.
            _timer = new Timer(SendResponseTimes, null, TimeSpan.Zero,
                TimeSpan.FromHours(1));

            return Task.CompletedTask;
        }

        private void SendResponseTimes(object? state)
        {
            try
            {
                Logger.LogInformation("Begin sending response times");
                using (var scope = ServiceScopeFactory.CreateScope())
                {
                    var dbContextFactoryBiding = scope.ServiceProvider.GetService<IDbContextFactory<BidingContext>>();
                    var dbContextFactory = scope.ServiceProvider.GetService<IDbContextFactory<Database.Model.Context>>();
                    var logger = scope.ServiceProvider.GetService<ILogger<ReponseTimeAggregationRepository>>();
                    ReponseTimeAggregationRepository reponseTimeAggregationRepository = new(dbContextFactory, dbContextFactoryBiding, logger);
                    // Wait turns a faulted task into an exception here, so the catch below handles
                    // it, and the log line after it is written only on success.
                    reponseTimeAggregationRepository.GenerateAndSaveResponsesTime(0).Wait();
                    Logger.LogInformation("Sending response times succeded");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error during response times sending");
            }
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            // Disables the timer without waiting for an active callback; Dispose then frees it,
            // and the null check covers a service that never started.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
