/*
 * Stand-in for the platform's mother-database library (Biding.Database), which is not in this
 * repository nor on NuGet. It holds only the sets that this service reads and writes; the tables
 * behind them are created by mother.sql beside this file.
 */
using Biding.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace Biding.Database
{
    public class BidingContext : DbContext
    {
        public DbSet<AdDisplaysSum> AdDisplaysSums { get; set; }
        public DbSet<TagRequest> TagRequests { get; set; }
        public DbSet<ResponseTime> ResponseTimes { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<Tag> Tags { get; set; }
        public DbSet<DeliveryFormat> DeliveryFormats { get; set; }
        public DbSet<DeviceCategory> DeviceCategories { get; set; }
        public DbSet<VideoContext> VideoContexts { get; set; }
        public DbSet<FormatType> FormatTypes { get; set; }

        public BidingContext(DbContextOptions<BidingContext> options) : base(options)
        {
        }
    }
}
