/*
 * Loads site format rows and maps one into a TagParam. Each method creates its own context from
 * the factory and disposes it before returning. GetById fetches by Id, parses both ad unit JSON
 * columns into JObjects and copies the scalar settings, taking the format type and video context
 * by name rather than by id.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.Repository
{
    public class SiteFormatRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public SiteFormatRepository(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        public async Task<List<SiteFormat>> GetAll()
        {
            using (Context c = ContextFactory.CreateDbContext())
            {
                // ToList runs synchronously inside the async method, and every row is returned
                // with no Active or Archived filter.
                return c.SiteFormats.ToList();
            }
        }

        public async Task<TagParam> GetById(string id)
        {
            using (Context context = ContextFactory.CreateDbContext())
            {
                SiteFormat f = await context.SiteFormats.Where(sf => sf.Id == id).FirstOrDefaultAsync();
                if (f != null)
                {
                    // JObject.Parse throws on malformed text or on text that is not a JSON object,
                    // so one bad row fails the whole call and no partial TagParam is returned.
                    TagParam p = new TagParam()
                    {
                        Id = f.Id,
                        AdUnit = JObject.Parse(f.AdUnitJSON),
                        TheMoneytizerAdUnit = ParseAdUnit(f.TheMoneytizerAdUnitJSON),
                        IdFormatDiffusion = f.IdFormatDiffusion,
                        FormatJsName = f.FormatJsName,
                        BidFloor = f.BidFloor,
                        Passback = f.Passback,
                        DemoMode = f.DemoMode,
                        DemoWidth = f.DemoWidth,
                        DemoHeight = f.DemoHeight,
                        TagRefreshDelaySeconds = f.TagRefreshDelaySeconds,
                        Category = f.Category,
                        Cmp = f.Cmp,
                        FormatType = f.FormatTypeName,
                        VideoContext = f.VideoContextName,
                        IdSite = f.IdSite,
                        Name = f.Name
                    };
                    return p;
                }

                // When no row has this id, the result is null, not an exception.
                return null;
            }
        }

        /// <summary>
        /// Parses an ad unit column; any parse error reaches the caller, and no fallback value is
        /// returned.
        /// </summary>
        public static JObject ParseAdUnit(string adUnit)
        {
            try
            {
                return JObject.Parse(adUnit);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
