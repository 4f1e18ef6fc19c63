/*
 * Rolls up raw response-time rows from this service's database into hourly averages stored in the
 * bidding database, then deletes the raw rows it rolled up. GenerateAndSaveResponsesTime snapshots
 * eligible rows into a temporary table, groups the snapshot by hour, site and bidder, writes the
 * averages through a bidding context, and finally deletes from the source exactly the ids held in
 * the snapshot before dropping it. Every step runs on one opened connection because a PostgreSQL
 * temporary table exists only for the session that created it.
 */
using Biding.Database.Models;
using Context = Bidding.Tag.API.Database.Model.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.SynchronizationRepository
{
    public class ReponseTimeAggregationRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;
        private readonly IDbContextFactory<Biding.Database.BidingContext> BiddingContextFactory;
        private ILogger<ReponseTimeAggregationRepository> Logger;

        public ReponseTimeAggregationRepository(IDbContextFactory<Context> contextFactory, IDbContextFactory<Biding.Database.BidingContext> biddingContextFactory, ILogger<ReponseTimeAggregationRepository> logger)
        {
            ContextFactory = contextFactory;
            BiddingContextFactory = biddingContextFactory;
            Logger = logger;
        }

        /// <summary>
        /// A positive limit caps how many raw rows are snapshotted in one run; zero or a negative
        /// value takes every eligible row, and rows left out stay in the source table for a later
        /// run.
        /// </summary>
        public async Task GenerateAndSaveResponsesTime(int limit = 0)
        {
            var responseTimes = new List<ResponseTime>();

            using (var context = ContextFactory.CreateDbContext())
            {
                using (var cmd = (NpgsqlCommand)context.Database.GetDbConnection().CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = @"CREATE TEMPORARY TABLE ""ResponseTimesTemp"" ( ""Id"" text COLLATE pg_catalog.""default"" NOT NULL, ""CreationDate"" timestamp without time zone NOT NULL, ""ModificationDate"" timestamp without time zone NOT NULL, ""CreationIdUser"" text COLLATE pg_catalog.""default"", ""ModificationIdUser"" text COLLATE pg_catalog.""default"", ""BidderCode"" text COLLATE pg_catalog.""default"", ""IdSite"" text COLLATE pg_catalog.""default"", ""Delay"" numeric NOT NULL, CONSTRAINT ""PK_ResponseTimesTemp"" PRIMARY KEY(""Id"") ) ";
                        // Opening the connection explicitly keeps it open across all the following
                        // commands, which the temporary table depends on, since it disappears when
                        // its session ends.
                        if (cmd.Connection.State != ConnectionState.Open) { await cmd.Connection.OpenAsync(); }
                        await cmd.ExecuteNonQueryAsync();

                        // The cutoff is the start of the current UTC hour: at 14:37 the formatted
                        // value becomes 14:00:00, so a row created at 13:59 is taken and one
                        // created at 14:05 waits, and only hours that have ended are aggregated.
                        cmd.CommandText = @"INSERT INTO ""ResponseTimesTemp""( ""Id"", ""IdSite"", ""BidderCode"", ""Delay"", ""CreationDate"", ""ModificationDate"") SELECT ""Id"", ""IdSite"", ""BidderCode"", ""Delay"", ""CreationDate"", ""ModificationDate"" FROM public.""ResponseTimes"" WHERE ""CreationDate"" < (TO_TIMESTAMP(TO_CHAR(timezone('utc', now()), 'dd/mm/yyyy HH24:00:00'),'dd/mm/yyyy HH24:00:00'));";
                        // The trailing semicolon is stripped first so that LIMIT is appended to
                        // the INSERT's SELECT as part of the same statement.
                        if (limit > 0)
                            cmd.CommandText = cmd.CommandText.TrimEnd(';') + " LIMIT " + limit;
                        await cmd.ExecuteNonQueryAsync();

                        // The hour string is the grouping key and sum/count gives the mean delay,
                        // for example delays 100, 200 and 300 for one hour, site and bidder give
                        // 600/3 = 200.
                        cmd.CommandText = @"SELECT TO_CHAR(""CreationDate"", 'dd/mm/yyyy HH24:00:00') as ""CreationDateStr"", ""IdSite"", ""BidderCode"", sum(""Delay"")/count(""Id"") as ""Delay"" FROM ""ResponseTimesTemp"" GROUP BY ""CreationDateStr"", ""IdSite"", ""BidderCode"" order by ""CreationDateStr""";

                        var reader = await cmd.ExecuteReaderAsync();

                        if (reader.HasRows)
                        {
                            // Call Read before accessing data.
                            int creationDateOrdinal = reader.GetOrdinal("CreationDateStr");
                            int idSiteOrdinal = reader.GetOrdinal("IdSite");
                            int bidderCodeOrdinal = reader.GetOrdinal("BidderCode");
                            int delayOrdinal = reader.GetOrdinal("Delay");

                            while (await reader.ReadAsync())
                            {
                                // Each group becomes a new row with a fresh Guid id; the hour
                                // string is parsed back with the matching day/month/year pattern,
                                // and a null site or bidder becomes an empty string.
                                responseTimes.Add(new ResponseTime()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    CreationDate = DateTime.ParseExact(reader.GetString(creationDateOrdinal), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                                    IdSite = reader.IsDBNull(idSiteOrdinal) ? "" : reader.GetString(idSiteOrdinal),
                                    BidderCode = reader.IsDBNull(bidderCodeOrdinal) ? "" : reader.GetString(bidderCodeOrdinal),
                                    Delay = reader.GetDecimal(delayOrdinal)
                                });
                            }

                            // All hourly rows are added to one bidding context and written with a
                            // single SaveChangesAsync call.
                            if (responseTimes != null && responseTimes.Count() > 0)
                            {
                                using (var bidingContext = this.BiddingContextFactory.CreateDbContext())
                                {
                                    await bidingContext.ResponseTimes.AddRangeAsync(responseTimes);
                                    await bidingContext.SaveChangesAsync();
                                    Logger.LogInformation(responseTimes.Count() + " LINES CREATED");
                                    await bidingContext.DisposeAsync();
                                }
                            }
                            else
                                Logger.LogInformation("No responses time to send");

                        }

                        // The reader has to be closed before the same command can run another
                        // statement on this connection.
                        reader.Close();

                        // Only ids present in the snapshot are deleted, so rows created after the
                        // snapshot or left out by the limit are kept; if any earlier step throws,
                        // control jumps to the catch and this delete is not reached, leaving the
                        // raw rows in place.
                        cmd.CommandText = @"DELETE FROM ""ResponseTimes"" WHERE ""Id"" IN (SELECT ""Id"" FROM ""ResponseTimesTemp"")";
                        await cmd.ExecuteNonQueryAsync();

                        cmd.CommandText = @"DROP TABLE ""ResponseTimesTemp""";
                        await cmd.ExecuteNonQueryAsync();

                        await cmd.Connection.CloseAsync();
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with its exception and not rethrown.
                        Logger.LogError(ex, "Error during ResponseTimes sending");
                    }
                }
            }
        }
    }
}
