/*
 * Calls the running service over HTTP with the fixture's client, then reads the API's own database
 * back with raw SQL. Each POST test checks what was stored; each GET test seeds rows and checks
 * what is served. The database is shared by all tests, so each test finds its rows by its own key,
 * such as post-ad or get-sf, and the currency tests empty the Currencies table first.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Bidding.Tag.API.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time. JobTests is in the same "service"
    /// collection, so its jobs never run while these tests read or delete rows.
    /// </summary>
    [Collection("service")]
    public class ApiTests
    {
        readonly HttpClient Client;

        public ApiTests(ServiceFixture service)
        {
            Client = service.Client;
        }

        static List<object[]> Local(string sql) => ServiceFixture.Rows(ServiceFixture.Local, sql);

        /// <summary>
        /// Posts the JSON text as an application/json body and throws on any non-success status, so
        /// a failed POST fails the test before any SQL check.
        /// </summary>
        async Task Post(string path, string json) =>
            (await Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        [Fact]
        public async Task PostAdDisplayStoresItsValues()
        {
            await Post("/AdDisplay", @"{""IdSiteFormat"":""post-ad"",""BidderCode"":""appnexus"",""Cpm"":1.25,""Currency"":""EUR"",""Width"":300,""Height"":250,""Mediatype"":""banner"",""NetRevenue"":true,""StatusMessage"":""Bid available"",""AdUnitCode"":""div-1"",""Failed"":true,""BidFloor"":0.5,""IsRefresh"":true}");
            // The last column is the SQL comparison CreationDate = ModificationDate, read back as
            // a bool.
            var row = Assert.Single(Local(@"SELECT ""BidderCode"",""Cpm"",""Currency"",""Width"",""Height"",""Mediatype"",""NetRevenue"",""StatusMessage"",""AdUnitCode"",""Failed"",""BidFloor"",""IsRefresh"",""Id"",""CreationDate"" = ""ModificationDate"" FROM ""AdDisplays"" WHERE ""IdSiteFormat"" = 'post-ad'"));
            // row[..12] takes the first twelve columns; numeric columns come back as decimal and
            // integer columns as int, hence 1.25m and 300.
            Assert.Equal(new object[] { "appnexus", 1.25m, "EUR", 300, 250, "banner", true, "Bid available", "div-1", true, 0.5m, true }, row[..12]);
            // No Id was posted, so this checks that one was generated as a GUID string.
            Assert.True(Guid.TryParse((string)row[12], out _));
            Assert.Equal(true, row[13]);
        }

        [Fact]
        public async Task PostAdDisplayWithoutTextsStoresEmptyStringsAndNoAggregate()
        {
            // IdAggregatedAdDisplay and Archived are posted with values, yet the expected row has
            // "" and false, so the stored row does not keep them. Texts left out are stored as ""
            // rather than NULL.
            await Post("/AdDisplay", @"{""IdSiteFormat"":""post-ad-bare"",""IdAggregatedAdDisplay"":""agg"",""Archived"":true}");
            var row = Assert.Single(Local(@"SELECT ""BidderCode"",""Currency"",""Mediatype"",""StatusMessage"",""AdUnitCode"",""IdAggregatedAdDisplay"",""Archived"" FROM ""AdDisplays"" WHERE ""IdSiteFormat"" = 'post-ad-bare'"));
            Assert.Equal(new object[] { "", "", "", "", "", "", false }, row);
        }

        [Fact]
        public async Task PostTagRequestStoresIt()
        {
            await Post("/TagRequest", @"{""IdSiteFormat"":""post-tag""}");
            Assert.Single(Local(@"SELECT ""Id"" FROM ""TagRequests"" WHERE ""IdSiteFormat"" = 'post-tag'"));
        }

        [Fact]
        public async Task PostResponseTimeStoresItsValues()
        {
            await Post("/ResponseTime", @"{""IdSite"":""post-site"",""BidderCode"":""rubicon"",""Delay"":312.5}");
            var row = Assert.Single(Local(@"SELECT ""BidderCode"",""Delay"" FROM ""ResponseTimes"" WHERE ""IdSite"" = 'post-site'"));
            Assert.Equal(new object[] { "rubicon", 312.5m }, row);
        }

        [Fact]
        public async Task GetSiteFormatServesItsTagParamWithParsedAdUnits()
        {
            ServiceFixture.Sql(ServiceFixture.Local, @"INSERT INTO ""SiteFormats""(""Id"",""Name"",""AdUnitJSON"",""TheMoneytizerAdUnitJSON"",""BidFloor"",""DemoMode"",""DemoWidth"",""DemoHeight"",""TagRefreshDelaySeconds"",""Cmp"",""FormatTypeName"",""IdSite"",""Active"",""Archived"",""Width"",""Height"",""CreationDate"",""ModificationDate"")
                VALUES ('get-sf','Top banner','{""sizes"":[728,90]}','{""code"":""top""}',0.35,false,0,0,30,true,'banner','get-site',true,false,728,90,now(),now())");
            var param = JObject.Parse(await Client.GetStringAsync("/SiteFormat/get-sf"));
            // Keys come back in camelCase, and adUnit is the AdUnitJSON text parsed into an
            // object, so its sizes read as an int array.
            Assert.Equal(new[] { 728, 90 }, param["adUnit"]["sizes"].ToObject<int[]>());
            Assert.Equal("top", (string)param["theMoneytizerAdUnit"]["code"]);
            Assert.Equal(("Top banner", 0.35m, 30, true, "banner", "get-site"),
                ((string)param["name"], (decimal)param["bidFloor"], (int)param["tagRefreshDelaySeconds"], (bool)param["cmp"], (string)param["formatType"], (string)param["idSite"]));
        }

        [Fact]
        public async Task GetUnknownSiteFormatGivesAnEmptyAnswer()
        {
            var response = await Client.GetAsync("/SiteFormat/unknown");
            // An unknown id yields 204 No Content with an empty body, not 404.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Empty(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GetSiteFormatsListsEveryRow()
        {
            ServiceFixture.Sql(ServiceFixture.Local, @"INSERT INTO ""SiteFormats""(""Id"",""Name"",""BidFloor"",""DemoMode"",""DemoWidth"",""DemoHeight"",""TagRefreshDelaySeconds"",""Cmp"",""Active"",""Archived"",""Width"",""Height"",""CreationDate"",""ModificationDate"")
                VALUES ('list-sf','Sidebar',0,false,0,0,0,false,true,false,300,600,now(),now())");
            var list = JArray.Parse(await Client.GetStringAsync("/SiteFormat"));
            // count(*) is a bigint read as long, hence the cast; the list must hold every row,
            // including those that other tests seeded.
            Assert.Equal(Local(@"SELECT count(*) FROM ""SiteFormats""")[0][0], (long)list.Count);
            Assert.Contains(list, f => (string)f["id"] == "list-sf" && (string)f["name"] == "Sidebar");
        }

        [Fact]
        public async Task GetCurrencyServesTheNewestDayOnly()
        {
            // Seeds three rates over two days, two of them on the later day.
            ServiceFixture.Sql(ServiceFixture.Local, @"DELETE FROM ""Currencies"";
                INSERT INTO ""Currencies"" VALUES ('usd-1','2026-12-01','USD',1.05,'EUR',now(),now()), ('usd-2','2026-12-02','USD',1.07,'EUR',now(),now()), ('gbp-2','2026-12-02','GBP',0.86,'EUR',now(),now())");
            var rates = JArray.Parse(await Client.GetStringAsync("/Currency"));
            // Only the later day's two ids are expected; Order() makes the check independent of
            // response order.
            Assert.Equal(new[] { "gbp-2", "usd-2" }, rates.Select(r => (string)r["id"]).Order());
        }

        [Fact]
        public async Task GetCurrencyWithoutRatesGivesAnEmptyAnswer()
        {
            ServiceFixture.Sql(ServiceFixture.Local, @"DELETE FROM ""Currencies""");
            var response = await Client.GetAsync("/Currency");
            // With no rates the reply is 204 No Content rather than an empty JSON array.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Empty(await response.Content.ReadAsStringAsync());
        }
    }
}
