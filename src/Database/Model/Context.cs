/*
 * Entity Framework Core context with one set per stored entity. The repositories create
 * short-lived instances through an IDbContextFactory, and the options come in through the
 * constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace Bidding.Tag.API.Database.Model
{
    public class Context : DbContext
    {
        public DbSet<AdDisplay> AdDisplays { get; set; }
        public DbSet<SiteFormat> SiteFormats { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<TagRequest> TagRequests { get; set; }
        public DbSet<ResponseTime> ResponseTimes { get; set; }
        public DbSet<Site> Sites { get; set; }
        public DbSet<AdUnit> AdUnits { get; set; }

        /// <summary>
        /// The repositories cast its connection's commands to NpgsqlCommand, so these options must
        /// select the Npgsql provider.
        /// </summary>
        public Context(DbContextOptions<Context> options) : base(options)
        {
        }
    }
}
