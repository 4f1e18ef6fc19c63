/*
 * Serves GET /Currency with the list from CurrencyRepository.GetLastCurrencies, on a repository
 * built per call over the injected context factory. The API tests expect only the newest day's
 * rates, and 204 No Content with an empty body when the table is empty.
 */
using Bidding.Tag.API.Database.Model;
using Bidding.Tag.API.Database.Repository;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class CurrencyController : ControllerBase
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public CurrencyController(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        [HttpGet]
        public async Task<List<Currency>> Get()
        {
            return await new CurrencyRepository(ContextFactory).GetLastCurrencies();
        }
    }
}
