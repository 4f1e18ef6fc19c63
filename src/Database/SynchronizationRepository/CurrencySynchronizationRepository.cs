/*
 * Copies recent currency rates from the bidding database into this service's database and prunes
 * older local rates. UpdateCurrenciesFromSource reads the source rows first, and only when that
 * read returns rows does it delete local rows older than the window and insert the source rows
 * whose Id is not yet stored. Failures anywhere are logged and swallowed, so callers get a
 * completed task even when nothing was synced.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.SynchronizationRepository
{
    public class CurrencySynchronizationRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;
        private readonly IDbContextFactory<Biding.Database.BidingContext> BiddingContextFactory;
        private ILogger<CurrencySynchronizationRepository> Logger;

        public CurrencySynchronizationRepository(IDbContextFactory<Context> contextFactory, IDbContextFactory<Biding.Database.BidingContext> biddingContextFactory, ILogger<CurrencySynchronizationRepository> logger)
        {
            ContextFactory = contextFactory;
            BiddingContextFactory = biddingContextFactory;
            Logger = logger;
        }

        public async Task UpdateCurrenciesFromSource()
        {
            try
            {
                using (var biddingContext = this.BiddingContextFactory.CreateDbContext())
                {
                    // The window compares calendar dates only: run at 10:00 UTC on day 10,
                    // threeDaysAgo.Date is day 7, so source rows dated day 7 onward are copied and
                    // local rows dated day 6 or earlier are removed.
                    var threeDaysAgo = DateTime.UtcNow.AddDays(-3);
                    // Creation and modification dates are set to the current UTC time during
                    // projection instead of copying the source row's own timestamps.
                    var sourceCurrencies = await biddingContext.Currencies.Where(cur => cur.Day.Date >= threeDaysAgo.Date)
                        .Select(cur => new Bidding.Tag.API.Database.Model.Currency {
                            Id = cur.Id,
                            Base = cur.Base,
                            Day = cur.Day,
                            CreationDate = DateTime.UtcNow,
                            ISOCode = cur.ISOCode,
                            ModificationDate = DateTime.UtcNow,
                            Rate = cur.Rate
                        }).ToListAsync();

                    using (var context = this.ContextFactory.CreateDbContext())
                    {
                        // An empty source result leaves the local table untouched, so no old rates
                        // are removed without replacements to add.
                        if (sourceCurrencies != null && sourceCurrencies.Any())
                        {
                            Logger.LogInformation("Remove currencies");

                            var oldCurrencies = await context.Currencies.Where(c => c.Day.Date < threeDaysAgo.Date).ToListAsync();
                            context.RemoveRange(oldCurrencies);
                            await context.SaveChangesAsync();

                            var currencyCounter = 0;
                            foreach (var cur in sourceCurrencies)
                            {
                                // Each row is checked and saved one at a time, so rows stored by
                                // an earlier run are skipped and their rates are not updated, and
                                // a failure midway keeps the rows saved before it.
                                var currencyExist = await context.Currencies.Where(c => c.Id == cur.Id).AnyAsync();
                                if (!currencyExist)
                                {
                                    await context.Currencies.AddAsync(cur);
                                    await context.SaveChangesAsync();
                                    currencyCounter = currencyCounter + 1;
                                }
                            }

                            Logger.LogInformation("Add " + currencyCounter + " Currencies");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        #region USEFULL METHODS

        /// <summary>
        /// Parses a JSON string into a JObject, letting any parse exception propagate to the
        /// caller.
        /// </summary>
        public static JObject ParseAdUnit(string adUnit)
        {
            try
            {
                return JObject.Parse(adUnit);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }
}
