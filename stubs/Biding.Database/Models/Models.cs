/*
 * Stand-in for the entities of the platform's mother-database library (Biding.Database.Models),
 * with only the members that this service reads and writes.
 */
using System;
using System.Collections.Generic;

namespace Biding.Database.Models
{
    public class AdDisplaysSum
    {
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public string IdSiteFormat { get; set; }
        public string BidderCode { get; set; }
        public decimal BidFloor { get; set; }
        public int BidRequests { get; set; }
        public int PrebidBidRequests { get; set; }
        public int Impressions { get; set; }
        public int PrebidImpressions { get; set; }
        public decimal TotalCPM { get; set; }
        public string Currency { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Mediatype { get; set; }
        public bool NetRevenue { get; set; }
        public string StatusMessage { get; set; }
        public bool Failed { get; set; }
    }

    public class TagRequest
    {
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public string IdSiteFormat { get; set; }
        public int Count { get; set; }
    }

    public class ResponseTime
    {
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public string IdSite { get; set; }
        public string BidderCode { get; set; }
        public decimal Delay { get; set; }
    }

    public class Currency
    {
        public string Id { get; set; }
        public DateTime Day { get; set; }
        public string ISOCode { get; set; }
        public decimal Rate { get; set; }
        public string Base { get; set; }
    }

    public enum TagState
    {
        Active,
        Archived
    }

    public class Tag
    {
        public string Id { get; set; }
        public TagState State { get; set; }
        public ICollection<SiteFormat> SiteFormats { get; set; }
    }

    public class SiteFormat
    {
        public string Id { get; set; }
        public string IdSite { get; set; }
        public string Name { get; set; }
        public string AdUnit { get; set; }
        public bool Active { get; set; }
        public bool Archived { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string IdFormatType { get; set; }
        public string IdVideoContext { get; set; }
        public string IdDeliveryFormat { get; set; }
        public string IdDeviceCategory { get; set; }
        public decimal MinPrice { get; set; }
        public string PlersId { get; set; }
        public string Targetings { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
    }

    public class DeliveryFormat
    {
        public string Id { get; set; }
    }

    public class DeviceCategory
    {
        public string Id { get; set; }
    }

    public class VideoContext
    {
        public string Id { get; set; }
    }

    public class FormatType
    {
        public string Id { get; set; }
    }
}
