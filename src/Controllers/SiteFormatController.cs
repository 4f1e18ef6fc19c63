/*
 * Serves /SiteFormat on a repository built per call over the injected context factory. Without an
 * id it returns every row from GetAll; with an id it returns the TagParam from GetById.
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
    public class SiteFormatController : ControllerBase
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public SiteFormatController(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        [HttpGet]
        public async Task<List<SiteFormat>> Get()
        {
            return await new SiteFormatRepository(ContextFactory).GetAll();
        }

        /// <summary>
        /// The API tests expect an unknown id to give 204 No Content with an empty body, not 404.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<TagParam> Get(string id)
        {
            return await new SiteFormatRepository(ContextFactory).GetById(id);
        }
    }
}
