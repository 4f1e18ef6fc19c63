/*
 * Inserts response-time rows with a parameterised SQL command on the context's own database
 * connection instead of EF change tracking. Save assigns the row's Id and timestamps itself,
 * builds the INSERT, opens the connection only when needed, runs it and closes it. The command and
 * the context are disposed when the method returns.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.Repository
{
    public class ResponseTimeRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public ResponseTimeRepository(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        public async Task Save(ResponseTime responseTime)
        {
            // A null argument is ignored: nothing is written and no error is raised.
            if (responseTime != null)
            {
                using (Context context = ContextFactory.CreateDbContext())
                {
                    // The cast needs a context configured for Npgsql; with another provider it
                    // throws InvalidCastException.
                    using (NpgsqlCommand cmd = (NpgsqlCommand)context.Database.GetDbConnection().CreateCommand())
                    {
                        // Overwrites any Id or dates the caller set, and changes the caller's
                        // object so it carries the written values.
                        responseTime.Id = Guid.NewGuid().ToString();
                        responseTime.CreationDate = DateTime.UtcNow;
                        // Both timestamps come from one UtcNow reading, so they are equal on
                        // insert.
                        responseTime.ModificationDate = responseTime.CreationDate;

                        // Names are quoted because PostgreSQL folds unquoted identifiers to lower
                        // case and these are mixed case.
                        cmd.CommandText = "INSERT INTO \"ResponseTimes\"(\"Id\",\"IdSite\",\"BidderCode\",\"Delay\",\"CreationDate\",\"ModificationDate\") VALUES(@Id,@IdSite,@BidderCode,@Delay,@CreationDate,@ModificationDate);";
                        cmd.Parameters.Add(new NpgsqlParameter("@Id", responseTime.Id));
                        cmd.Parameters.Add(new NpgsqlParameter("@IdSite", responseTime.IdSite));
                        cmd.Parameters.Add(new NpgsqlParameter("@BidderCode", responseTime.BidderCode));
                        cmd.Parameters.Add(new NpgsqlParameter("@Delay", responseTime.Delay));
                        cmd.Parameters.Add(new NpgsqlParameter("@CreationDate", responseTime.CreationDate));
                        cmd.Parameters.Add(new NpgsqlParameter("@ModificationDate", responseTime.ModificationDate));
                        // Opened only when not already open, so an open connection is reused.
                        if (cmd.Connection.State != ConnectionState.Open)
                        {
                            await cmd.Connection.OpenAsync();
                        }
                        try
                        {
                            await cmd.ExecuteNonQueryAsync();
                            await cmd.Connection.CloseAsync();
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
        }
    }
}
