/*
 * Entity row for one ad display: the site format and bidder behind it, its CPM price and currency,
 * creative size and media type, its floor, and flags for net revenue, refresh, failure and
 * archiving.
 */
namespace Bidding.Tag.API.Database.Model
{
    public class AdDisplay : Entity
    {
        public string IdSiteFormat { get; set; }
        public string IdAggregatedAdDisplay { get; set; }
        public bool Archived { get; set; }
        public string BidderCode { get; set; }
        public decimal Cpm { get; set; }
        /// <summary>
        /// A plain currency code string, not a link to a Currency row.
        /// </summary>
        public string Currency { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Mediatype { get; set; }
        public bool NetRevenue { get; set; }
        public string StatusMessage { get; set; }
        public string AdUnitCode { get; set; }
        public bool Failed { get; set; }
        public decimal BidFloor { get; set; }
        public bool IsRefresh { get; set; }
    }
}
