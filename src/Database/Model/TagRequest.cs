/*
 * One tag request for a site format, inserted by TagRequestRepository.Save.
 */
namespace Bidding.Tag.API.Database.Model
{
    public class TagRequest : Entity
    {
        public string IdSiteFormat { get; set; }
    }
}
