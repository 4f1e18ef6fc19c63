/*
 * Up creates the seven tables of this API's PostgreSQL database, each keyed by a text Id with
 * CreationDate and ModificationDate, and Down drops them all. No foreign keys or indexes link the
 * tables, so columns such as IdSiteFormat or IdSite are plain text. Reference-type columns are
 * nullable and value-type columns are not, so any raw INSERT, like those in the tests, must give
 * every boolean, integer, numeric and timestamp column a value. The timestamp columns store no
 * offset; the job tests fill them with UTC wall-clock times from timezone('utc', now()).
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Bidding.Tag.API.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds raw displays posted at /AdDisplay. The send job sums those of finished hours
            // into the mother AdDisplaysSums table and then deletes them, keeping rows of the
            // running hour. Cpm and BidFloor are numeric, so values such as 1.25 come back as
            // exact decimals.
            migrationBuilder.CreateTable(
                name: "AdDisplays",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    IdSiteFormat = table.Column<string>(type: "text", nullable: true),
                    IdAggregatedAdDisplay = table.Column<string>(type: "text", nullable: true),
                    Archived = table.Column<bool>(type: "boolean", nullable: false),
                    BidderCode = table.Column<string>(type: "text", nullable: true),
                    Cpm = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: true),
                    Width = table.Column<int>(type: "integer", nullable: false),
                    Height = table.Column<int>(type: "integer", nullable: false),
                    Mediatype = table.Column<string>(type: "text", nullable: true),
                    NetRevenue = table.Column<bool>(type: "boolean", nullable: false),
                    StatusMessage = table.Column<string>(type: "text", nullable: true),
                    AdUnitCode = table.Column<string>(type: "text", nullable: true),
                    Failed = table.Column<bool>(type: "boolean", nullable: false),
                    BidFloor = table.Column<decimal>(type: "numeric", nullable: false),
                    IsRefresh = table.Column<bool>(type: "boolean", nullable: false),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key has no database default, so the application or a raw INSERT must
                    // supply Id; the API tests find it to be a GUID string.
                    table.PrimaryKey("PK_AdDisplays", x => x.Id);
                });

            // Holds one row per size of a synchronized site format. For a format with sizes 728x90
            // and 970x250 plus its own 300x250, the job tests expect three rows. IdSiteFormat has
            // no foreign key, so deleting the SiteFormats row does not remove these rows at
            // database level.
            migrationBuilder.CreateTable(
                name: "AdUnits",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    IdSiteFormat = table.Column<string>(type: "text", nullable: true),
                    Archived = table.Column<bool>(type: "boolean", nullable: false),
                    Width = table.Column<int>(type: "integer", nullable: false),
                    Height = table.Column<int>(type: "integer", nullable: false),
                    ActiveCCM = table.Column<bool>(type: "boolean", nullable: false),
                    ActiveDFP = table.Column<bool>(type: "boolean", nullable: false),
                    ActiveTag = table.Column<bool>(type: "boolean", nullable: false),
                    ActivePrebid = table.Column<bool>(type: "boolean", nullable: false),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AdUnits", x => x.Id);
                });

            // Holds exchange rates copied from the mother database, whose table has the same first
            // five columns but no timestamps. Day is the rate's day, and GET /Currency serves only
            // rows of the newest Day. The tests insert here with positional VALUES, so the column
            // order must stay Id, Day, ISOCode, Rate, Base, CreationDate, ModificationDate.
            migrationBuilder.CreateTable(
                name: "Currencies",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Day = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ISOCode = table.Column<string>(type: "text", nullable: true),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Base = table.Column<string>(type: "text", nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Currencies", x => x.Id);
                });

            // Holds raw bidder delays per site. The send job averages them per site and bidder
            // over finished hours, so 100 and 201 become 150.5, which numeric keeps exactly. The
            // tests insert here by position: Id, BidderCode, Delay, IdSite, then both timestamps.
            migrationBuilder.CreateTable(
                name: "ResponseTimes",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    BidderCode = table.Column<string>(type: "text", nullable: true),
                    Delay = table.Column<decimal>(type: "numeric", nullable: false),
                    IdSite = table.Column<string>(type: "text", nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResponseTimes", x => x.Id);
                });

            // Holds the local copy of each site format, filled by the site-format synchronization:
            // MinPrice becomes BidFloor, AdUnit becomes AdUnitJSON and Targetings becomes
            // TargetingsJson. The JSON columns stay as text here, and GET /SiteFormat/{id} serves
            // AdUnitJSON and TheMoneytizerAdUnitJSON parsed into objects. DemoMode, DemoWidth,
            // DemoHeight, TagRefreshDelaySeconds, Cmp, Active, Archived, Width and Height are
            // non-nullable, so seed INSERTs must set them even when a format doesn't use them.
            migrationBuilder.CreateTable(
                name: "SiteFormats",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    AdUnitJSON = table.Column<string>(type: "text", nullable: true),
                    TheMoneytizerAdUnitJSON = table.Column<string>(type: "text", nullable: true),
                    IdFormatDiffusion = table.Column<string>(type: "text", nullable: true),
                    FormatJsName = table.Column<string>(type: "text", nullable: true),
                    BidFloor = table.Column<decimal>(type: "numeric", nullable: false),
                    Passback = table.Column<string>(type: "text", nullable: true),
                    DemoMode = table.Column<bool>(type: "boolean", nullable: false),
                    DemoWidth = table.Column<int>(type: "integer", nullable: false),
                    DemoHeight = table.Column<int>(type: "integer", nullable: false),
                    TagRefreshDelaySeconds = table.Column<int>(type: "integer", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: true),
                    Cmp = table.Column<bool>(type: "boolean", nullable: false),
                    IdFormatType = table.Column<string>(type: "text", nullable: true),
                    FormatTypeName = table.Column<string>(type: "text", nullable: true),
                    IdVideoContext = table.Column<string>(type: "text", nullable: true),
                    VideoContextName = table.Column<string>(type: "text", nullable: true),
                    IdSite = table.Column<string>(type: "text", nullable: true),
                    Active = table.Column<bool>(type: "boolean", nullable: false),
                    Archived = table.Column<bool>(type: "boolean", nullable: false),
                    Width = table.Column<int>(type: "integer", nullable: false),
                    Height = table.Column<int>(type: "integer", nullable: false),
                    IdDeliveryFormat = table.Column<string>(type: "text", nullable: true),
                    IdDeviceCategory = table.Column<string>(type: "text", nullable: true),
                    PlersId = table.Column<string>(type: "text", nullable: true),
                    TargetingsJson = table.Column<string>(type: "text", nullable: true),
                    IdMinPriceCurrency = table.Column<string>(type: "text", nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SiteFormats", x => x.Id);
                });

            // Lists the sites known locally; the site-format synchronization copies only formats
            // whose IdSite has a row here. The tests insert Id and both timestamps by position.
            migrationBuilder.CreateTable(
                name: "Sites",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sites", x => x.Id);
                });

            // Holds one row per tag request. The send job counts the rows of finished hours per
            // IdSiteFormat into the mother TagRequests Count column, then deletes the counted
            // rows. The tests insert by position: Id, IdSiteFormat, CreationDate,
            // ModificationDate.
            migrationBuilder.CreateTable(
                name: "TagRequests",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    IdSiteFormat = table.Column<string>(type: "text", nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModificationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TagRequests", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops every table Up created; with no foreign keys between them, the order of the
            // drops carries no constraint.
            migrationBuilder.DropTable(
                name: "AdDisplays");

            migrationBuilder.DropTable(
                name: "AdUnits");

            migrationBuilder.DropTable(
                name: "Currencies");

            migrationBuilder.DropTable(
                name: "ResponseTimes");

            migrationBuilder.DropTable(
                name: "SiteFormats");

            migrationBuilder.DropTable(
                name: "Sites");

            migrationBuilder.DropTable(
                name: "TagRequests");
        }
    }
}
