/*
 * A bidder's response delay for a site, inserted by ResponseTimeRepository.
 */
namespace Bidding.Tag.API.Database.Model
{
    public class ResponseTime : Entity
    {
        public string BidderCode { get; set; }

        public decimal Delay { get; set; }

        public string IdSite { get; set; }
    }
}
