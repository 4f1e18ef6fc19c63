/*
 * Reads the newest set of exchange rates. It finds the latest stored Day, then returns every
 * Currency row with exactly that Day, using one context for both queries.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.Repository
{
    public class CurrencyRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public CurrencyRepository(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        public async Task<List<Currency>> GetLastCurrencies()
        {
            using (Context context = ContextFactory.CreateDbContext())
            {
                Currency lastCurrency = await context.Currencies.OrderByDescending(c => c.Day).FirstOrDefaultAsync();
                // An empty table gives null, not an empty list, so callers must check for null.
                if (lastCurrency != null)
                {
                    return await context.Currencies.Where(c => c.Day == lastCurrency.Day).ToListAsync();
                }

                return null;
            }
        }
    }
}
