/*
 * Rolls up raw ad display rows from one PostgreSQL database into hourly sum rows, saves them
 * through a second EF Core context, and then deletes the rows it rolled up from the source. A
 * single method runs every step on one connection. It copies rows created before the current UTC
 * hour into a session temporary table, groups that table, and maps each group to an AdDisplaysSum.
 * It then saves the batch and deletes the source rows whose Id is in the temp table. The temp
 * table is the snapshot, so rows inserted during the run are neither summed nor deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Bidding.Tag.API.Database.Model;
using Biding.Database;
using Biding.Database.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Bidding.Tag.API.Database.SynchronizationRepository
{
    public class AdDisplaysSumRepository
    {
        /// <summary>
        /// Source of the raw AdDisplays rows; its connection also hosts the temporary table.
        /// </summary>
        private readonly IDbContextFactory<Context> ContextFactory;
        /// <summary>
        /// Destination context; a fresh one is created only when there are sums to save.
        /// </summary>
        private readonly IDbContextFactory<BidingContext> BiddingContextFactory;
        private ILogger<AdDisplaysSumRepository> Logger;

        public AdDisplaysSumRepository(IDbContextFactory<Context> contextFactory, IDbContextFactory<BidingContext> biddingContextFactory, ILogger<AdDisplaysSumRepository> logger)
        {
            ContextFactory = contextFactory;
            BiddingContextFactory = biddingContextFactory;
            Logger = logger;
        }

        /// <summary>
        /// A positive limit caps how many eligible rows are copied and so processed in this run;
        /// zero or a negative value copies all of them.
        /// </summary>
        public async Task GenerateAndSaveAdDisplaysSums(int limit = 0)
        {
            List<AdDisplaysSum> adDisplaysSums = new List<AdDisplaysSum>();

            using (Context context = ContextFactory.CreateDbContext())
            {
                // The command rides on EF's own connection. The temporary table exists only for
                // that session, so every statement below must run on this same connection while it
                // stays open.
                using (NpgsqlCommand cmd = (NpgsqlCommand)context.Database.GetDbConnection().CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = "CREATE TEMPORARY TABLE \"AdDisplaysTemp\" ( \"Id\" text COLLATE pg_catalog.\"default\" NOT NULL, \"CreationDate\" timestamp without time zone NOT NULL, \"ModificationDate\" timestamp without time zone NOT NULL, \"CreationIdUser\" text COLLATE pg_catalog.\"default\", \"ModificationIdUser\" text COLLATE pg_catalog.\"default\", \"IdSiteFormat\" text COLLATE pg_catalog.\"default\", \"BidderCode\" text COLLATE pg_catalog.\"default\", \"Cpm\" numeric NOT NULL, \"Currency\" text COLLATE pg_catalog.\"default\", \"Width\" integer NOT NULL, \"Height\" integer NOT NULL, \"Mediatype\" text COLLATE pg_catalog.\"default\", \"NetRevenue\" boolean NOT NULL, \"Size\" text COLLATE pg_catalog.\"default\", \"StatusMessage\" text COLLATE pg_catalog.\"default\", \"Status\" text COLLATE pg_catalog.\"default\", \"Params\" text COLLATE pg_catalog.\"default\", \"AdId\" text COLLATE pg_catalog.\"default\", \"AuctionId\" text COLLATE pg_catalog.\"default\", \"AdUnitCode\" text COLLATE pg_catalog.\"default\", \"Archived\" boolean NOT NULL DEFAULT false, \"Failed\" boolean NOT NULL DEFAULT false, \"BidFloor\" numeric NOT NULL DEFAULT 0.0, \"IdAggregatedAdDisplay\" text COLLATE pg_catalog.\"default\", \"NumberOfRequests\" integer NOT NULL DEFAULT 0, \"NumberOfImpressions\" integer NOT NULL DEFAULT 0, \"IsRefresh\" boolean NOT NULL DEFAULT false, CONSTRAINT \"PK_AdDisplays\" PRIMARY KEY(\"Id\") ) ";
    
                        // Opening explicitly keeps the connection, and with it the temp table,
                        // alive until the close at the end of the try block.
                        if (cmd.Connection.State != System.Data.ConnectionState.Open)
                            await cmd.Connection.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                        // The cutoff is the current UTC time truncated to the hour by formatting
                        // and reparsing. At 14:37 UTC it becomes 14:00, so rows up to 13:59:59 are
                        // copied and the running hour is left for a later call. Columns not listed
                        // take their defaults or null.
                        cmd.CommandText = "INSERT INTO \"AdDisplaysTemp\"( \"Id\", \"IdSiteFormat\", \"IdAggregatedAdDisplay\", \"Archived\", \"BidderCode\", \"Cpm\", \"Currency\", \"Width\", \"Height\", \"Mediatype\", \"NetRevenue\", \"StatusMessage\", \"AdUnitCode\", \"Failed\", \"BidFloor\", \"CreationDate\", \"ModificationDate\", \"IsRefresh\") SELECT \"Id\", \"IdSiteFormat\", \"IdAggregatedAdDisplay\", \"Archived\", \"BidderCode\", \"Cpm\", \"Currency\", \"Width\", \"Height\", \"Mediatype\", \"NetRevenue\", \"StatusMessage\", \"AdUnitCode\", \"Failed\", \"BidFloor\", \"CreationDate\", \"ModificationDate\", \"IsRefresh\" FROM public.\"AdDisplays\" WHERE \"CreationDate\" < (TO_TIMESTAMP(TO_CHAR(timezone('utc', now()), 'dd/mm/yyyy HH24:00:00'),'dd/mm/yyyy HH24:00:00'))";

                        // Appended after the WHERE clause with no ORDER BY, so the database
                        // chooses which eligible rows fall inside the limit.
                        if (limit > 0) cmd.CommandText += " LIMIT " + limit.ToString();

                        await cmd.ExecuteNonQueryAsync();
                        // One result row per hour, site format, bidder and the other grouped
                        // attributes. Archived rows stay in the temp table but are left out of the
                        // sums, so they are later deleted without being counted.
                        cmd.CommandText = "SELECT count(\"Id\") as \"BidRequests\", \"Failed\", TO_CHAR(\"CreationDate\", 'dd/mm/yyyy HH24:00:00') as \"CreationDateStr\", Round(sum(\"Cpm\"),22) as \"TotalCPM\", \"IdSiteFormat\", \"BidderCode\", \"Currency\", \"Width\", \"Height\", \"Mediatype\", \"NetRevenue\", \"StatusMessage\", \"BidFloor\" ,\"IsRefresh\" FROM \"AdDisplaysTemp\" WHERE \"Archived\" = false GROUP BY \"CreationDateStr\", \"IdSiteFormat\", \"BidderCode\", \"Currency\", \"Width\", \"Height\", \"Mediatype\", \"NetRevenue\", \"StatusMessage\",\"BidFloor\",\"Failed\", \"IsRefresh\" order by \"CreationDateStr\"";

                        NpgsqlDataReader reader = await cmd.ExecuteReaderAsync();

                        if (reader.HasRows)
                        {
                            // Ordinals are resolved once instead of by name for every row.
                            int bidRequestsOrdinal = reader.GetOrdinal("BidRequests");
                            int failedOrdinal = reader.GetOrdinal("Failed");
                            int creationDateOrdinal = reader.GetOrdinal("CreationDateStr");
                            int totalCPMOrdinal = reader.GetOrdinal("TotalCPM");
                            int idSiteFormatOrdinal = reader.GetOrdinal("IdSiteFormat");
                            int bidderCodeOrdinal = reader.GetOrdinal("BidderCode");
                            int currencyOrdinal = reader.GetOrdinal("Currency");
                            int widthOrdinal = reader.GetOrdinal("Width");
                            int heightOrdinal = reader.GetOrdinal("Height");
                            int mediatypeOrdinal = reader.GetOrdinal("Mediatype");
                            int netRevenueOrdinal = reader.GetOrdinal("NetRevenue");
                            int statusMessageOrdinal = reader.GetOrdinal("StatusMessage");
                            int bidFloorOrdinal = reader.GetOrdinal("BidFloor");
                            int isRefreshOrdinal = reader.GetOrdinal("IsRefresh");

                            // In PostgreSQL, mm means month, so the hour string parses with
                            // dd/MM/yyyy HH:mm:ss. Refresh groups count only toward the Prebid
                            // figures, and impressions need a nonzero TotalCPM. Example: five
                            // refresh rows summing to 2.3 give BidRequests 0, PrebidBidRequests 5,
                            // Impressions 0 and PrebidImpressions 5. Null text columns become
                            // empty strings, and each group gets a new GUID Id.
                            while (await reader.ReadAsync())
                                adDisplaysSums.Add(new AdDisplaysSum() { Id = Guid.NewGuid().ToString(), CreationDate = DateTime.ParseExact(reader.GetString(creationDateOrdinal), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture), BidderCode = reader.IsDBNull(bidderCodeOrdinal) ? "" : reader.GetString(bidderCodeOrdinal), BidFloor = reader.GetDecimal(bidFloorOrdinal), BidRequests = !reader.GetBoolean(isRefreshOrdinal) ? reader.GetInt32(bidRequestsOrdinal) : 0, PrebidBidRequests = reader.GetInt32(bidRequestsOrdinal), Impressions = reader.GetDecimal(totalCPMOrdinal) != 0 && !reader.GetBoolean(isRefreshOrdinal) ? reader.GetInt32(bidRequestsOrdinal) : 0, PrebidImpressions = reader.GetDecimal(totalCPMOrdinal) != 0 ? reader.GetInt32(bidRequestsOrdinal) : 0, Currency = reader.IsDBNull(currencyOrdinal) ? "" : reader.GetString(currencyOrdinal), Height = reader.GetInt32(heightOrdinal), Width = reader.GetInt32(widthOrdinal), IdSiteFormat = reader.IsDBNull(idSiteFormatOrdinal) ? "" : reader.GetString(idSiteFormatOrdinal), Mediatype = reader.IsDBNull(mediatypeOrdinal) ? "" : reader.GetString(mediatypeOrdinal), NetRevenue = reader.GetBoolean(netRevenueOrdinal), StatusMessage = reader.IsDBNull(statusMessageOrdinal) ? "" : reader.GetString(statusMessageOrdinal), TotalCPM = reader.GetDecimal(totalCPMOrdinal), Failed = reader.GetBoolean(failedOrdinal) });

                            if (adDisplaysSums != null && adDisplaysSums.Count() > 0)
                            {
                                // The sums are saved before the source delete below. If the save
                                // throws, the catch skips the delete, so the source rows remain
                                // for another run.
                                using (BidingContext bidingContext = BiddingContextFactory.CreateDbContext())
                                {
                                    await bidingContext.AdDisplaysSums.AddRangeAsync(adDisplaysSums);
                                    await bidingContext.SaveChangesAsync();
                                    // The summary totals what was saved; the CPM total is rounded
                                    // to two decimals only for the log.
                                    Logger.LogInformation(adDisplaysSums.Count().ToString() + " LINES CREATED WITH " + adDisplaysSums.Sum(ad => ad.BidRequests).ToString() + " BID REQUESTS AND " + adDisplaysSums.Sum(ad => ad.Impressions).ToString() + " IMPRESSIONS FOR A TOTAL OF " + Math.Round(adDisplaysSums.Sum(ad => ad.TotalCPM), 2, MidpointRounding.AwayFromZero).ToString() + " € OF CPM");

                                    await bidingContext.DisposeAsync();
                                }
                            }
                            else
                                Logger.LogInformation("No AdDisplays to send");
                        }

                        // The open reader must be closed before the same connection can run the
                        // next command.
                        reader.Close();

                        // This runs even when the grouped query returned nothing, for example when
                        // every copied row was archived. Only the Ids captured in the temp table
                        // are removed.
                        cmd.CommandText = "DELETE FROM \"AdDisplays\" WHERE \"Id\" IN (SELECT \"Id\" FROM \"AdDisplaysTemp\")";

                        await cmd.ExecuteNonQueryAsync();
                        // On the error path, the drop and the close are skipped along with the
                        // delete.
                        cmd.CommandText = "DROP TABLE \"AdDisplaysTemp\"";

                        await cmd.ExecuteNonQueryAsync();
                        await cmd.Connection.CloseAsync();
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and swallowed, so the caller's task completes
                        // normally whether or not the sums were saved.
                        Logger.LogError(ex, "Error during AdDisplaySums sending");
                    }
                }
            }
        }
    }
}
