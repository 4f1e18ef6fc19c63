/*
 * Accepts a POST at /ResponseTime whose JSON body binds to a ResponseTime. It saves it through a
 * ResponseTimeRepository built per call over the injected context factory, and replies with no
 * body.
 */
using Bidding.Tag.API.Database.Model;
using Bidding.Tag.API.Database.Repository;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class ResponseTimeController : ControllerBase
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public ResponseTimeController(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        [HttpPost]
        public async Task Post(ResponseTime responseTime)
        {
            await new ResponseTimeRepository(ContextFactory).Save(responseTime);
        }
    }
}
