/*
 * Tag settings returned by SiteFormatRepository.GetById. The ad unit columns are already parsed
 * into JObjects, and the format type and video context are given by name instead of by id. It does
 * not derive from Entity and has no set in Context.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Bidding.Tag.API.Database.Model
{
    public class TagParam
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
        public JObject AdUnit { get; set; }
        public JObject TheMoneytizerAdUnit { get; set; }
        public string IdFormatDiffusion { get; set; }
        public string FormatJsName { get; set; }
        public decimal BidFloor { get; set; }
        public string Passback { get; set; }
        public bool DemoMode { get; set; }
        public int DemoWidth { get; set; }
        public int DemoHeight { get; set; }
        public int TagRefreshDelaySeconds { get; set; }
        public bool Cmp { get; set; }
        /// <summary>
        /// GetById never sets this, nor CreationDate or ModificationDate, so they keep their
        /// defaults.
        /// </summary>
        public bool IsMobile { get; set; }
        public string Category { get; set; }
        public string FormatType { get; set; }
        public string VideoContext { get; set; }
        public string IdSite { get; set; }
    }
}
