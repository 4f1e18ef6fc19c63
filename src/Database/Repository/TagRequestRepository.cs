/*
 * Records one row per tag request with a parameterised INSERT on the context's database connection
 * instead of through EF. Save ignores null and stamps a new Guid Id and one shared UTC creation
 * and modification time onto the object it is given. It opens the connection only when it is
 * closed, runs the insert and closes it, and the command and context are disposed on exit.
 */
using Bidding.Tag.API.Database.Model;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Bidding.Tag.API.Database.Repository
{
    public class TagRequestRepository
    {
        private readonly IDbContextFactory<Context> ContextFactory;

        public TagRequestRepository(IDbContextFactory<Context> contextFactory)
        {
            ContextFactory = contextFactory;
        }

        public async Task Save(TagRequest tagRequest)
        {
            if (tagRequest != null)
            {
                using (Context context = ContextFactory.CreateDbContext())
                {
                    // Casting to NpgsqlCommand ties this method to a context configured for
                    // PostgreSQL.
                    using (NpgsqlCommand cmd = (NpgsqlCommand)context.Database.GetDbConnection().CreateCommand())
                    {
                        // Overwrites any caller-set Id; saving the same object twice inserts two
                        // rows with different Ids.
                        tagRequest.Id = Guid.NewGuid().ToString();
                        tagRequest.CreationDate = DateTime.UtcNow;
                        tagRequest.ModificationDate = tagRequest.CreationDate;

                        // IdSiteFormat goes in as a parameter, not as concatenated text, so its
                        // value cannot change the SQL.
                        cmd.CommandText = "INSERT INTO \"TagRequests\"(\"Id\",\"IdSiteFormat\",\"CreationDate\",\"ModificationDate\") VALUES(@Id,@IdSiteFormat,@CreationDate,@ModificationDate);";
                        cmd.Parameters.Add(new NpgsqlParameter("@Id", tagRequest.Id));
                        cmd.Parameters.Add(new NpgsqlParameter("@IdSiteFormat", tagRequest.IdSiteFormat));
                        cmd.Parameters.Add(new NpgsqlParameter("@CreationDate", tagRequest.CreationDate));
                        cmd.Parameters.Add(new NpgsqlParameter("@ModificationDate", tagRequest.ModificationDate));
                        if (cmd.Connection.State != ConnectionState.Open)
                        {
                            await cmd.Connection.OpenAsync();
                        }
                        // If the insert throws, the exception reaches the caller and CloseAsync is
                        // skipped.
                        await cmd.ExecuteNonQueryAsync();
                        await cmd.Connection.CloseAsync();
                    }
                }
            }
        }
    }
}
