/*
 * Copies the latest site format of each active tag from the bidding database into this service's
 * database, together with ad units derived from its sizes. UpdateSiteFormatsFromSource projects
 * one format per tag, then for each one replaces lookup ids unknown to the bidding database with
 * "1", removes local formats of the same site that are absent from the source set, and inserts the
 * format when its site exists locally and the format does not. Each newly inserted format's
 * AdUnitJSON is parsed and its size list turned into one ad unit per width/height pair. Any
 * failure is logged and ends the run, and rows saved before it stay.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.SynchronizationRepository
{
    public class SiteFormatSynchronizationRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;
        private readonly IDbContextFactory<Biding.Database.BidingContext> BiddingContextFactory;
        private ILogger<SiteFormatSynchronizationRepository> Logger;

        public SiteFormatSynchronizationRepository(IDbContextFactory<Context> contextFactory, IDbContextFactory<Biding.Database.BidingContext> biddingContextFactory, ILogger<SiteFormatSynchronizationRepository> logger)
        {
            ContextFactory = contextFactory;
            BiddingContextFactory = biddingContextFactory;
            Logger = logger;
        }

        public async Task UpdateSiteFormatsFromSource()
        {
            try
            {
                using (var biddingContext = this.BiddingContextFactory.CreateDbContext())
                {
                    // Only tags that are not archived and own at least one site format are read;
                    // for each, the format with the latest CreationDate is picked by ordering
                    // ascending and taking the last element, so each tag yields one format, whose
                    // MinPrice becomes BidFloor, and a second projection turns Targetings into
                    // TargetingsJson, empty when null.
                    var sourceTags = await biddingContext.Tags.Where(t => t.State != Biding.Database.Models.TagState.Archived && t.SiteFormats != null && t.SiteFormats.Count() > 0).Select(t => new Bidding.Tag.API.Database.Model.SiteFormat
                    {
                        Id = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Id,
                        IdSite = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().IdSite,
                        Name = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Name,
                        AdUnitJSON = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().AdUnit,
                        Active = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Active,
                        Archived = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Archived,
                        Width = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Width,
                        Height = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Height,
                        IdFormatType = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().IdFormatType,
                        IdVideoContext = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().IdVideoContext,
                        IdDeliveryFormat = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().IdDeliveryFormat,
                        IdDeviceCategory = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().IdDeviceCategory,
                        BidFloor = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().MinPrice,
                        PlersId = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().PlersId,
                        Targetings = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().Targetings,
                        CreationDate = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().CreationDate,
                        ModificationDate = t.SiteFormats.OrderBy(sf => sf.CreationDate).LastOrDefault().ModificationDate
                    }).Select(t =>
                        new Bidding.Tag.API.Database.Model.SiteFormat
                        {
                            Id = t.Id,
                            IdSite = t.IdSite,
                            Name = t.Name,
                            AdUnitJSON = t.AdUnitJSON,
                            Active = t.Active,
                            Archived = t.Archived,
                            Width = t.Width,
                            Height = t.Height,
                            IdFormatType = t.IdFormatType,
                            IdVideoContext = t.IdVideoContext,
                            IdDeliveryFormat = t.IdDeliveryFormat,
                            IdDeviceCategory = t.IdDeviceCategory,
                            BidFloor = t.BidFloor,
                            PlersId = t.PlersId,
                            TargetingsJson = t.Targetings == null ? "" : t.Targetings.ToString(),
                            CreationDate = t.CreationDate,
                            ModificationDate = t.ModificationDate
                        }
                    ).ToListAsync();

                    // The bidding context is still open inside this block because the loop below
                    // keeps querying its lookup tables.
                    using (var context = this.ContextFactory.CreateDbContext())
                    {
                        if(sourceTags != null && sourceTags.Any())
                        {
                            bool deliveryFormatExist = false, deviceCategoryExist = false, videoContextExist = false, formatTypeExist = false;
                            // Ids of every source format, gathered once and used when pruning each
                            // site's local formats.
                            var sourceIds = sourceTags.Select(t => t.Id).ToList();

                            foreach (var tag in sourceTags)
                            {
                                // Each of the four lookup ids is checked in the bidding database
                                // and a missing one is replaced with "1" before insert; an empty
                                // IdVideoContext skips its lookup and keeps its value, because the
                                // video context is optional.
                                deliveryFormatExist = await biddingContext.DeliveryFormats.Where(d => d.Id == tag.IdDeliveryFormat).AnyAsync();
                                deviceCategoryExist = await biddingContext.DeviceCategories.Where(d => d.Id == tag.IdDeviceCategory).AnyAsync();

                                if (!string.IsNullOrEmpty(tag.IdVideoContext))
                                    videoContextExist = await biddingContext.VideoContexts.Where(v => v.Id == tag.IdVideoContext).AnyAsync();
                                else
                                    videoContextExist = true; //MARK AS TRUE BECAUSE IS OPTIONNAL


                                formatTypeExist = await biddingContext.FormatTypes.Where(f => f.Id == tag.IdFormatType).AnyAsync();

                                if (!deliveryFormatExist)
                                    tag.IdDeliveryFormat = "1";

                                if (!deviceCategoryExist)
                                    tag.IdDeviceCategory = "1";

                                if (!videoContextExist)
                                    tag.IdVideoContext = "1";

                                if (!formatTypeExist)
                                    tag.IdFormatType = "1";

                                Logger.LogInformation("Remove siteformats");
                                // For the current format's site, local formats whose Id is not
                                // among all source ids are removed; the same query runs again for
                                // each later format of that site and then finds nothing left, and
                                // sites with no source format are not touched.
                                var anciensSiteFormat = await context.SiteFormats.Where(c => c.IdSite == tag.IdSite && !sourceIds.Contains(c.Id)).ToListAsync();
                                context.RemoveRange(anciensSiteFormat);
                                await context.SaveChangesAsync();

                                // Counters start at zero for each source format, so each pair of
                                // log lines below reports the results for one format.
                                var siteFormatCounter = 0; var adUnitCounter = 0;

                                // A format whose site is absent locally is not inserted, and a
                                // format already stored is kept as it is, so upstream changes to a
                                // known Id are not copied.
                                var siteExist = await context.Sites.Where(c => c.Id == tag.IdSite).AnyAsync();
                                if (siteExist)
                                {
                                    var siteFormatExist = await context.SiteFormats.Where(c => c.Id == tag.Id).AnyAsync();
                                    if (!siteFormatExist)
                                    {
                                        bool currency = false;
                                        // When MinPriceCurenccy is set, its Id is copied to
                                        // IdMinPriceCurrency only if a local currency row with
                                        // that Id exists.
                                        if (tag.MinPriceCurenccy != null)
                                        {
                                            currency = await context.Currencies.Where(c => c.Id == tag.MinPriceCurenccy.Id).AnyAsync();
                                            if (currency)
                                                tag.IdMinPriceCurrency = tag.MinPriceCurenccy.Id;
                                        }

                                        await context.SiteFormats.AddAsync(tag);
                                        await context.SaveChangesAsync();
                                        siteFormatCounter = siteFormatCounter + 1;
                                        // AdUnitJSON must be valid JSON here; a parse failure goes
                                        // to the outer catch and ends the run after the format
                                        // itself was already saved.
                                        JObject joAdUnit = JObject.Parse(tag.AdUnitJSON);

                                        if (joAdUnit.ContainsKey("sizes"))
                                        {
                                            List<int> sizes = joAdUnit["sizes"].ToObject<List<int>>();

                                            if (sizes != null && sizes.Count > 0)
                                            {
                                                // The format's own width and height are placed ahead
                                                // of the listed sizes, only when the list is
                                                // non-empty; for example Width 320, Height 50 and
                                                // sizes [300,250,728,90] become
                                                // [320,50,300,250,728,90].
                                                sizes.Insert(0, tag.Width);
                                                sizes.Insert(1, tag.Height);
                                            }

                                            // Only even indices start a pair and the loop stops
                                            // when no partner remains, so the list above yields ad
                                            // units 320x50, 300x250 and 728x90, and an odd
                                            // trailing value is ignored.
                                            for (int i = 0; sizes != null && i + 1 < sizes.Count; i++)
                                            {
                                                if ((i % 2) != 0)
                                                    continue;

                                                // Each ad unit is created unarchived, linked to the
                                                // format, with all four active flags set to true.
                                                AdUnit adUnit = new AdUnit
                                                {
                                                    Archived = false,
                                                    IdSiteFormat = tag.Id,
                                                    Width = i >= 0 ? sizes[i] : 0,
                                                    Height = (i + 1) >= 0 ? sizes[i + 1] : 0,
                                                    ActiveCCM = true,
                                                    ActiveDFP = true,
                                                    ActiveTag = true,
                                                    ActivePrebid = true
                                                };

                                                // The ad unit is saved only when no row with its Id
                                                // exists, with one SaveChanges call per ad unit.
                                                var adUnitExist = await context.AdUnits.Where(c => c.Id == adUnit.Id).AnyAsync();
                                                if (!adUnitExist)
                                                {
                                                    await context.AdUnits.AddAsync(adUnit);
                                                    await context.SaveChangesAsync();
                                                    adUnitCounter = adUnitCounter + 1;
                                                }
                                            }
                                        }
                                    }
                                }

                                Logger.LogInformation("Add " + siteFormatCounter + " SiteFormats");
                                Logger.LogInformation("Add " + adUnitCounter + " AdUnits");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged; the exception is not rethrown.
                this.Logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        #region USEFULL METHODS

        /// <summary>
        /// Parses JSON text into a JObject and lets any parse exception propagate to the caller.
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
