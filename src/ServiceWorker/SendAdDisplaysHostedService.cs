/*
 * Uploads ad-display sums on an hourly timer, the first time at startup. Each run creates a DI
 * scope and builds an AdDisplaysSumRepository from the two context factories and a scoped logger.
 * It calls GenerateAndSaveAdDisplaysSums with 0 and waits for it. Any exception is logged, and the
 * next hour runs as usual.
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
    public class SendAdDisplaysHostedService : IHostedService, IDisposable
    {
        private int executionCount = 0;
        private Timer _timer = null!;
        private ILogger<SendAdDisplaysHostedService> Logger;

        private IServiceScopeFactory ServiceScopeFactory;

        public SendAdDisplaysHostedService(IServiceScopeFactory serviceScopeFactory, ILogger<SendAdDisplaysHostedService> logger)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Logger = logger;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            // The first run happens right after StartAsync, then every hour from the start. A run
            // longer than an hour overlaps the next one, because the timer does not wait.
            _timer = new Timer(SendAdDisplays, null, TimeSpan.Zero,
                TimeSpan.FromHours(1));

            return Task.CompletedTask;
        }

        private void SendAdDisplays(object? state)
        {
            try
            {
                Logger.LogInformation("Begin sending ad displays");
                // Disposing the scope at the end of each run releases what it resolved, while the
                // singleton factories stay shared across runs.
                using (var scope = ServiceScopeFactory.CreateScope())
                {
                    var dbContextFactoryBiding = scope.ServiceProvider.GetService<IDbContextFactory<BidingContext>>();
                    var dbContextFactory = scope.ServiceProvider.GetService<IDbContextFactory<Database.Model.Context>>();
                    var logger = scope.ServiceProvider.GetService<ILogger<AdDisplaysSumRepository>>();
                    AdDisplaysSumRepository adDisplaysSumRepository = new(dbContextFactory, dbContextFactoryBiding, logger);
                    adDisplaysSumRepository.GenerateAndSaveAdDisplaysSums(0).Wait();
                    Logger.LogInformation("Sending ad displays succeded");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error during AdDisplays sending");
            }
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            // Stops future ticks only; a run already in progress finishes on its own.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
