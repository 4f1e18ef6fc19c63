/*
 * Stored settings for one ad format on a site: ad unit settings held as JSON text, floor price,
 * passback, demo sizing, refresh delay and lookup ids with their names.
 * SiteFormatRepository.GetById turns a row into a TagParam by parsing the two JSON columns and
 * copying most scalar fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Bidding.Tag.API.Database.Model
{
    public class SiteFormat : Entity
    {
        public string Name { get; set; }
        /// <summary>
        /// Must hold JSON object text, because GetById parses it with JObject.Parse, which throws
        /// on anything else.
        /// </summary>
        public string AdUnitJSON { get; set; }
        public string TheMoneytizerAdUnitJSON { get; set; }
        public string IdFormatDiffusion { get; set; }
        public string FormatJsName { get; set; }
        public decimal BidFloor { get; set; }
        public string Passback { get; set; }
        public bool DemoMode { get; set; }
        public int DemoWidth { get; set; }
        public int DemoHeight { get; set; }
        public int TagRefreshDelaySeconds { get; set; }
        public string Category { get; set; }
        public bool Cmp { get; set; }
        public string IdFormatType { get; set; }
        public string FormatTypeName { get; set; }
        public string IdVideoContext { get; set; }
        public string VideoContextName { get; set; }
        public string IdSite { get; set; }
        public bool Active { get; set; }
        public bool Archived { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string IdDeliveryFormat { get; set; }
        public string IdDeviceCategory { get; set; }
        public string PlersId { get; set; }
        /// <summary>
        /// Excluded from the EF model, so it is never loaded or saved; TargetingsJson is the stored
        /// column.
        /// </summary>
        [NotMapped]
        public string Targetings { get; set; }
        public string TargetingsJson { get; set; }
        /// <summary>
        /// Also not mapped; GetById copies neither this nor IdMinPriceCurrency into TagParam.
        /// </summary>
        [NotMapped]
        public Currency MinPriceCurenccy { get; set; }
        public string IdMinPriceCurrency { get; set; }
    }
}
