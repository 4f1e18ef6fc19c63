/*
 * Accepts a POST at /TagRequest whose JSON body binds to a TagRequest. It saves it through a
 * TagRequestRepository built per call over the injected context factory, and replies with no body.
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
    public class TagRequestController : ControllerBase
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public TagRequestController(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        [HttpPost]
        public async Task Post(TagRequest tagRequest)
        {
            await new TagRequestRepository(ContextFactory).Save(tagRequest);
        }
    }
}
