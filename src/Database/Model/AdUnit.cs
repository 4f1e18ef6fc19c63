/*
 * An AdUnits row: one Width by Height size of the site format named by IdSiteFormat, with an
 * archive flag and four activation flags.
 */
namespace Bidding.Tag.API.Database.Model
{
    public class AdUnit : Entity
    {
        public string IdSiteFormat { get; set; }
        public bool Archived { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ActiveCCM { get; set; }
        public bool ActiveDFP { get; set; }
        public bool ActiveTag { get; set; }
        public bool ActivePrebid { get; set; }
    }
}
