/*
 * Inserts one ad display row with a hand-written parameterized SQL statement run on the connection
 * of a freshly created EF context, instead of going through change tracking. Save stamps the
 * entity with a new id and UTC timestamps before binding the parameters, so the caller's object
 * carries those values once the await completes.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.Repository
{
    /// <summary>
    /// Each Save call creates and disposes its own context, so no context or connection is shared
    /// between calls.
    /// </summary>
    public class AdDisplayRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public AdDisplayRepository(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        public async Task Save(AdDisplay adDisplay)
        {
            // A null argument is ignored: no row is written and no exception is raised.
            if (adDisplay != null)
            {
                using (var context = ContextFactory.CreateDbContext())
                {
                    using (var cmd = (NpgsqlCommand)context.Database.GetDbConnection().CreateCommand())
                    {
                        // Id, CreationDate and ModificationDate are assigned on the passed object
                        // itself, overwriting any values it already held; both dates are taken
                        // from one instant, so they are equal on a new row.
                        adDisplay.Id = Guid.NewGuid().ToString();
                        adDisplay.CreationDate = DateTime.UtcNow;
                        adDisplay.ModificationDate = adDisplay.CreationDate;

                        cmd.CommandText = @"INSERT INTO ""AdDisplays""(""Id"",""IdSiteFormat"",""IdAggregatedAdDisplay"",""Archived"",""BidderCode"",""Cpm"",""Currency"",""Width"",""Height"",""Mediatype"",""NetRevenue"",""StatusMessage"",""AdUnitCode"",""Failed"",""BidFloor"",""CreationDate"",""ModificationDate"",""IsRefresh"") VALUES(@Id,@IdSiteFormat,@IdAggregatedAdDisplay,@Archived,@BidderCode,@Cpm,@Currency,@Width,@Height,@Mediatype,@NetRevenue,@StatusMessage,@AdUnitCode,@Failed,@BidFloor,@CreationDate,@ModificationDate,@IsRefresh);";

                        cmd.Parameters.Add(new NpgsqlParameter("@Id", adDisplay.Id));
                        cmd.Parameters.Add(new NpgsqlParameter("@IdSiteFormat", adDisplay.IdSiteFormat));
                        // The aggregated-display link and the archive flag come from constants
                        // rather than from the entity, so every new row starts with an empty
                        // IdAggregatedAdDisplay and Archived set to false.
                        cmd.Parameters.Add(new NpgsqlParameter("@IdAggregatedAdDisplay", ""));
                        cmd.Parameters.Add(new NpgsqlParameter("@Archived", false));
                        // Null or empty text fields are bound as an empty string, so these columns
                        // receive "" rather than NULL.
                        cmd.Parameters.Add(new NpgsqlParameter("@BidderCode", string.IsNullOrEmpty(adDisplay.BidderCode) ? "" : adDisplay.BidderCode));
                        cmd.Parameters.Add(new NpgsqlParameter("@Cpm", adDisplay.Cpm));
                        cmd.Parameters.Add(new NpgsqlParameter("@Currency", string.IsNullOrEmpty(adDisplay.Currency) ? "" : adDisplay.Currency));
                        cmd.Parameters.Add(new NpgsqlParameter("@Width", adDisplay.Width));
                        cmd.Parameters.Add(new NpgsqlParameter("@Height", adDisplay.Height));
                        cmd.Parameters.Add(new NpgsqlParameter("@Mediatype", string.IsNullOrEmpty(adDisplay.Mediatype) ? "" : adDisplay.Mediatype));
                        cmd.Parameters.Add(new NpgsqlParameter("@NetRevenue", adDisplay.NetRevenue));
                        cmd.Parameters.Add(new NpgsqlParameter("@StatusMessage", string.IsNullOrEmpty(adDisplay.StatusMessage) ? "" : adDisplay.StatusMessage));
                        cmd.Parameters.Add(new NpgsqlParameter("@AdUnitCode", string.IsNullOrEmpty(adDisplay.AdUnitCode) ? "" : adDisplay.AdUnitCode));
                        cmd.Parameters.Add(new NpgsqlParameter("@Failed", adDisplay.Failed));
                        cmd.Parameters.Add(new NpgsqlParameter("@BidFloor", adDisplay.BidFloor));
                        cmd.Parameters.Add(new NpgsqlParameter("@CreationDate", adDisplay.CreationDate));
                        cmd.Parameters.Add(new NpgsqlParameter("@ModificationDate", adDisplay.ModificationDate));
                        cmd.Parameters.Add(new NpgsqlParameter("@IsRefresh", adDisplay.IsRefresh));


                        // The connection is opened only when EF has not already opened it, and it
                        // is closed after the insert; the context itself is disposed when the
                        // using block ends.
                        if (cmd.Connection.State != ConnectionState.Open) { await cmd.Connection.OpenAsync(); }
                        await cmd.ExecuteNonQueryAsync();
                        await cmd.Connection.CloseAsync();
                    }
                }
            }
        }
    }
}
