/*
 * Counts tag requests per hour and site format from this service's database, writes the counts to
 * the bidding database, then deletes the raw requests that were counted.
 * GenerateAndSaveTagRequests snapshots eligible rows into a temporary table, groups the snapshot,
 * saves the grouped rows through a bidding context, and deletes from the source exactly the ids in
 * the snapshot before dropping it. All commands share one opened connection because a PostgreSQL
 * temporary table lives only for the session that created it.
 */
using Biding.Database.Models;
using Context = Bidding.Tag.API.Database.Model.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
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
    public class TagRequestsAggregationRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;
        private readonly IDbContextFactory<Biding.Database.BidingContext> BiddingContextFactory;
        private ILogger<TagRequestsAggregationRepository> Logger;

        public TagRequestsAggregationRepository(IDbContextFactory<Context> contextFactory, IDbContextFactory<Biding.Database.BidingContext> biddingContextFactory, ILogger<TagRequestsAggregationRepository> logger)
        {
            ContextFactory = contextFactory;
            BiddingContextFactory = biddingContextFactory;
            Logger = logger;
        }

        /// <summary>
        /// A positive limit caps how many raw requests are snapshotted in one run; zero or a
        /// negative value takes every eligible row, and rows left out stay for a later run.
        /// </summary>
        public async Task GenerateAndSaveTagRequests(int limit = 0)
        {
            var tagRequests = new List<TagRequest>();

            using (var context = ContextFactory.CreateDbContext())
            {
                using (var cmd = (NpgsqlCommand)context.Database.GetDbConnection().CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = @"CREATE TEMPORARY TABLE ""TagRequestsTemp"" ( ""Id"" text COLLATE pg_catalog.""default"" NOT NULL, ""CreationDate"" timestamp without time zone NOT NULL, ""ModificationDate"" timestamp without time zone NOT NULL, ""CreationIdUser"" text COLLATE pg_catalog.""default"", ""ModificationIdUser"" text COLLATE pg_catalog.""default"", ""IdSiteFormat"" text COLLATE pg_catalog.""default"", CONSTRAINT ""PK_TagRequestsTemp"" PRIMARY KEY(""Id"") ) ";
                        // The connection is opened explicitly and stays open across the following
                        // commands, which the temporary table depends on.
                        if (cmd.Connection.State != ConnectionState.Open) { await cmd.Connection.OpenAsync(); }
                        await cmd.ExecuteNonQueryAsync();

                        // The cutoff is the start of the current UTC hour: at 09:15 it becomes
                        // 09:00:00, so requests before it are copied and the current, unfinished
                        // hour is left for a later run.
                        cmd.CommandText = @"INSERT INTO ""TagRequestsTemp""( ""Id"", ""IdSiteFormat"", ""CreationDate"", ""ModificationDate"") SELECT ""Id"", ""IdSiteFormat"", ""CreationDate"", ""ModificationDate"" FROM public.""TagRequests"" WHERE ""CreationDate"" < (TO_TIMESTAMP(TO_CHAR(timezone('utc', now()), 'dd/mm/yyyy HH24:00:00'),'dd/mm/yyyy HH24:00:00'));";
                        // The trailing semicolon is stripped first so that LIMIT is appended to
                        // the INSERT's SELECT as part of the same statement.
                        if (limit > 0)
                            cmd.CommandText = cmd.CommandText.TrimEnd(';') + " LIMIT " + limit;
                        await cmd.ExecuteNonQueryAsync();

                        // Rows are counted per hour string and site format; for example requests
                        // at 09:05, 09:20 and 09:58 for one format give one row with Count 3 for
                        // hour 09:00:00.
                        cmd.CommandText = @"SELECT count(""Id"") as ""Count"", TO_CHAR(""CreationDate"", 'dd/mm/yyyy HH24:00:00') as ""CreationDateStr"", ""IdSiteFormat"" FROM ""TagRequestsTemp"" GROUP BY ""CreationDateStr"", ""IdSiteFormat"" order by ""CreationDateStr""";

                        var reader = await cmd.ExecuteReaderAsync();

                        if (reader.HasRows)
                        {
                            // Call Read before accessing data.
                            int countOrdinal = reader.GetOrdinal("Count");
                            int creationDateOrdinal = reader.GetOrdinal("CreationDateStr");
                            int idSiteFormatOrdinal = reader.GetOrdinal("IdSiteFormat");

                            while (await reader.ReadAsync())
                            {
                                // Each group becomes a new row with a fresh Guid id; the hour
                                // string is parsed back with the matching day/month/year pattern,
                                // and a null site format becomes an empty string.
                                tagRequests.Add(new TagRequest()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    CreationDate = DateTime.ParseExact(reader.GetString(creationDateOrdinal), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                                    IdSiteFormat = reader.IsDBNull(idSiteFormatOrdinal) ? "" : reader.GetString(idSiteFormatOrdinal),
                                    Count = reader.GetInt32(countOrdinal)
                                });
                            }

                            if (tagRequests != null && tagRequests.Count() > 0)
                            {
                                using (var bidingContext = this.BiddingContextFactory.CreateDbContext())
                                {
                                    await bidingContext.TagRequests.AddRangeAsync(tagRequests);
                                    await bidingContext.SaveChangesAsync();
                                    // The log reports the number of grouped rows and the sum of
                                    // their counts, which equals the number of raw requests read
                                    // from the snapshot.
                                    Logger.LogInformation(tagRequests.Count() + " LINES CREATED WITH " + tagRequests.Sum(ad => ad.Count) + " TAG REQUESTS");
                                    await bidingContext.DisposeAsync();
                                }
                            }
                            else
                                Logger.LogInformation("No TagRequests to send");

                        }

                        // The reader has to be closed before the same command can run another
                        // statement on this connection.
                        reader.Close();

                        // Only ids present in the snapshot are deleted, so requests created after
                        // the snapshot or left out by the limit are kept; if any earlier step
                        // throws, control jumps to the catch and this delete is not reached,
                        // leaving the raw rows in place.
                        cmd.CommandText = @"DELETE FROM ""TagRequests"" WHERE ""Id"" IN (SELECT ""Id"" FROM ""TagRequestsTemp"")";
                        await cmd.ExecuteNonQueryAsync();

                        cmd.CommandText = @"DROP TABLE ""TagRequestsTemp""";
                        await cmd.ExecuteNonQueryAsync();

                        await cmd.Connection.CloseAsync();
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with its exception and not rethrown.
                        Logger.LogError(ex, "Error during TagRequests sending");
                    }
                }
            }
        }
    }
}
