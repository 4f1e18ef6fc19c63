/*
 * Seeds the API's own database (Local) and the mother database with raw SQL, runs one background
 * job once through Service.RunJob, and checks the rows left on both sides. The three Send jobs
 * fold rows of finished hours into hourly mother rows and delete them locally. The two
 * synchronization jobs copy currencies and site formats from the mother database into the local
 * one. Both databases are shared by the tests, so each test keys its rows by its own prefix, such
 * as sum- or sync-.
 */
using Bidding.Tag.API.ServiceWorker;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Bidding.Tag.API.Tests
{
    [Collection("service")]
    public class JobTests
    {
        /// <summary>
        /// A SQL expression for two hours before the current UTC time, which always falls in an
        /// hour that has ended. ThisHour falls in the running hour, which the send jobs leave
        /// alone.
        /// </summary>
        const string LastHours = "timezone('utc', now()) - interval '2 hours'";
        const string ThisHour = "timezone('utc', now())";
        readonly ServiceFixture Service;

        public JobTests(ServiceFixture service)
        {
            Service = service;
        }

        static void Local(string sql) => ServiceFixture.Sql(ServiceFixture.Local, sql);
        static void Mother(string sql) => ServiceFixture.Sql(ServiceFixture.Mother, sql);
        static List<object[]> LocalRows(string sql) => ServiceFixture.Rows(ServiceFixture.Local, sql);
        static List<object[]> MotherRows(string sql) => ServiceFixture.Rows(ServiceFixture.Mother, sql);

        /// <summary>
        /// Builds one multi-row INSERT. creationDate is a SQL expression pasted unquoted into both
        /// timestamp columns, so the database evaluates it; every other column gets a fixed value.
        /// </summary>
        static void AdDisplays(params (string id, string idSiteFormat, decimal cpm, bool isRefresh, string creationDate)[] displays) =>
            Local(@"INSERT INTO ""AdDisplays""(""Id"",""IdSiteFormat"",""IdAggregatedAdDisplay"",""Archived"",""BidderCode"",""Cpm"",""Currency"",""Width"",""Height"",""Mediatype"",""NetRevenue"",""StatusMessage"",""AdUnitCode"",""Failed"",""BidFloor"",""IsRefresh"",""CreationDate"",""ModificationDate"") VALUES "
                + string.Join(",", displays.Select(d => $"('{d.id}','{d.idSiteFormat}','',false,'appnexus',{d.cpm},'EUR',300,250,'banner',true,'ok','div-1',false,0.5,{d.isRefresh},{d.creationDate},{d.creationDate})")));

        /// <summary>
        /// Reads the one mother sum row of a format. The last column is true when the row is
        /// stamped at the start of the hour of LastHours, such as 12:00 for rows inserted at 12:37.
        /// </summary>
        static object[] Sum(string idSiteFormat) => Assert.Single(MotherRows(
            $@"SELECT ""BidRequests"",""PrebidBidRequests"",""Impressions"",""PrebidImpressions"",""TotalCPM"",""CreationDate"" = date_trunc('hour', {LastHours}) FROM ""AdDisplaysSums"" WHERE ""IdSiteFormat"" = '{idSiteFormat}'"));

        [Fact]
        public async Task SendAdDisplaysSumsThePastHoursAndLeavesTheCurrentOne()
        {
            AdDisplays(("sum-1", "sum-sf", 1.5m, false, LastHours), ("sum-2", "sum-sf", 2.25m, false, LastHours), ("sum-3", "sum-sf", 4m, false, ThisHour));
            await Service.RunJob<SendAdDisplaysHostedService>();

            // sum-1 and sum-2 make 2 requests and 2 impressions in both counters, with TotalCPM
            // 1.5 + 2.25 = 3.75; sum-3, from the running hour, is left out.
            Assert.Equal(new object[] { 2, 2, 2, 2, 3.75m, true }, Sum("sum-sf"));
            // The summed rows are deleted locally, and the running hour's row stays for a later
            // run.
            Assert.Equal("sum-3", Assert.Single(LocalRows(@"SELECT ""Id"" FROM ""AdDisplays"" WHERE ""IdSiteFormat"" = 'sum-sf'"))[0]);
        }

        [Fact]
        public async Task SendAdDisplaysCountsRefreshesInPrebidOnlyAndZeroCpmAsNoImpression()
        {
            AdDisplays(("refresh-1", "refresh-sf", 1m, true, LastHours), ("zero-1", "zero-sf", 0m, false, LastHours));
            await Service.RunJob<SendAdDisplaysHostedService>();

            // A refresh counts only in the Prebid counters (0, 1, 0, 1), while its CPM of 1 still
            // reaches TotalCPM.
            Assert.Equal(new object[] { 0, 1, 0, 1, 1m, true }, Sum("refresh-sf"));
            // A zero CPM still counts as a request in both counters, but as no impression.
            Assert.Equal(new object[] { 1, 1, 0, 0, 0m, true }, Sum("zero-sf"));
        }

        [Fact]
        public async Task SendTagRequestsCountsThePastHoursPerSiteFormat()
        {
            // count-4 has a NULL IdSiteFormat; the checks below only require that it not join the
            // count-sf row.
            Local($@"INSERT INTO ""TagRequests"" VALUES ('count-1','count-sf',{LastHours},{LastHours}), ('count-2','count-sf',{LastHours},{LastHours}), ('count-3','count-sf',{ThisHour},{ThisHour}), ('count-4',NULL,{LastHours},{LastHours})");
            await Service.RunJob<SendTagRequestsHostedService>();

            // The two finished-hour requests give Count 2, stamped at the hour start.
            Assert.Equal(new object[] { 2, true }, Assert.Single(MotherRows(
                $@"SELECT ""Count"",""CreationDate"" = date_trunc('hour', {LastHours}) FROM ""TagRequests"" WHERE ""IdSiteFormat"" = 'count-sf'")));
            Assert.Equal("count-3", Assert.Single(LocalRows(@"SELECT ""Id"" FROM ""TagRequests"" WHERE ""IdSiteFormat"" = 'count-sf'"))[0]);
        }

        [Fact]
        public async Task SendResponseTimesAveragesThePastHoursPerSiteAndBidder()
        {
            Local($@"INSERT INTO ""ResponseTimes"" VALUES ('mean-1','appnexus',100,'mean-site',{LastHours},{LastHours}), ('mean-2','appnexus',201,'mean-site',{LastHours},{LastHours}), ('mean-3','rubicon',80,'mean-site',{LastHours},{LastHours}), ('mean-4',NULL,60,'mean-site',{LastHours},{LastHours})");
            await Service.RunJob<SendResponseTimesHostedService>();

            var means = MotherRows(@"SELECT ""BidderCode"",""Delay"" FROM ""ResponseTimes"" WHERE ""IdSite"" = 'mean-site' ORDER BY ""BidderCode""");
            // appnexus averages (100 + 201) / 2 = 150.5, rubicon keeps 80, and the NULL bidder is
            // stored as "", which sorts first.
            Assert.Equal(new[] { new object[] { "", 60m }, new object[] { "appnexus", 150.5m }, new object[] { "rubicon", 80m } }, means);
            // Every sent row is deleted, including the NULL-bidder one.
            Assert.Empty(LocalRows(@"SELECT ""Id"" FROM ""ResponseTimes"" WHERE ""IdSite"" = 'mean-site'"));
        }

        [Fact]
        public async Task CurrencySynchronizationCopiesTheLastThreeDaysSkippingKnownIds()
        {
            // The mother Currencies rows have no timestamp columns. copy-new is one day old,
            // copy-known is also present locally with another rate, and copy-old is five days old.
            Mother(@"INSERT INTO ""Currencies"" VALUES ('copy-new',now() - interval '1 day','USD',1.08,'EUR'), ('copy-known',now(),'CHF',0.94,'EUR'), ('copy-old',now() - interval '5 days','USD',1.02,'EUR')");
            Local(@"INSERT INTO ""Currencies"" VALUES ('copy-known',now(),'CHF',0.9,'EUR',now(),now())");
            await Service.RunJob<CurrencySynchronizationHostedService>();

            var copied = LocalRows(@"SELECT ""Id"",""ISOCode"",""Rate"",""Base"" FROM ""Currencies"" WHERE ""Id"" LIKE 'copy-%' ORDER BY ""Id""");
            // copy-old is too old to copy and copy-new is copied. copy-known keeps the local rate
            // 0.9 instead of the mother 0.94, so known Ids are skipped, not updated.
            Assert.Equal(new[] { new object[] { "copy-known", "CHF", 0.9m, "EUR" }, new object[] { "copy-new", "USD", 1.08m, "EUR" } }, copied);
        }

        /// <summary>
        /// The column list for the mother SiteFormat table, including its TagId link to Tags; the
        /// tests append the value tuples.
        /// </summary>
        const string MotherSiteFormat = @"INSERT INTO ""SiteFormat""(""Id"",""TagId"",""IdSite"",""Name"",""AdUnit"",""Active"",""Archived"",""Width"",""Height"",""IdFormatType"",""IdVideoContext"",""IdDeliveryFormat"",""IdDeviceCategory"",""MinPrice"",""PlersId"",""Targetings"",""CreationDate"",""ModificationDate"") VALUES ";

        [Fact]
        public async Task SiteFormatSynchronizationCopiesTheNewestFormatOfEachTagWithItsAdUnits()
        {
            Local(@"INSERT INTO ""Sites"" VALUES ('sync-site',now(),now())");
            // The Tags states 0 and 1 are the Active and Archived values of TagState.
            Mother(@"INSERT INTO ""DeliveryFormats"" VALUES ('sync-df'); INSERT INTO ""DeviceCategories"" VALUES ('sync-dc');
                INSERT INTO ""FormatTypes"" VALUES ('sync-ft'); INSERT INTO ""VideoContexts"" VALUES ('sync-vc');
                INSERT INTO ""Tags"" VALUES ('sync-tag',0), ('sync-archived',1);" + MotherSiteFormat + @"
                ('sync-old','sync-tag','sync-site','Old','{}',true,false,1,1,'sync-ft','sync-vc','sync-df','sync-dc',0.1,'p1','',now() - interval '2 days',now()),
                ('sync-new','sync-tag','sync-site','New','{""sizes"":[728,90,970,250]}',true,false,300,250,'sync-ft','sync-vc','sync-df','sync-dc',0.3,'p2','[""k=v""]',now() - interval '1 day',now()),
                ('sync-older','sync-tag','sync-site','Older','{}',true,false,1,1,'sync-ft','sync-vc','sync-df','sync-dc',0.1,'p0','',now() - interval '3 days',now()),
                ('sync-gone','sync-archived','sync-site','Archived','{}',true,false,1,1,'sync-ft','sync-vc','sync-df','sync-dc',0.1,'p3','',now(),now())");
            await Service.RunJob<SiteFormatSynchronizationHostedService>();

            var format = Assert.Single(LocalRows(@"SELECT ""Id"",""Name"",""AdUnitJSON"",""BidFloor"",""IdFormatType"",""IdVideoContext"",""IdDeliveryFormat"",""IdDeviceCategory"",""PlersId"",""TargetingsJson"",""Width"",""Height"" FROM ""SiteFormats"" WHERE ""IdSite"" = 'sync-site'"));
            // Of the three formats of sync-tag, only the newest by CreationDate, sync-new, is
            // copied, with MinPrice as BidFloor, AdUnit as AdUnitJSON and Targetings as
            // TargetingsJson. The format of the archived tag is not copied.
            Assert.Equal(new object[] { "sync-new", "New", @"{""sizes"":[728,90,970,250]}", 0.3m, "sync-ft", "sync-vc", "sync-df", "sync-dc", "p2", @"[""k=v""]", 300, 250 }, format);
            var adUnits = LocalRows(@"SELECT ""Width"",""Height"",""Archived"",""ActiveCCM"" AND ""ActiveDFP"" AND ""ActiveTag"" AND ""ActivePrebid"" FROM ""AdUnits"" WHERE ""IdSiteFormat"" = 'sync-new' ORDER BY ""Width""");
            // The sizes list is read in pairs, 728x90 and 970x250. With the format's own 300x250
            // it gives three unarchived ad units with all four flags set.
            Assert.Equal(new[] { new object[] { 300, 250, false, true }, new object[] { 728, 90, false, true }, new object[] { 970, 250, false, true } }, adUnits);
        }

        [Fact]
        public async Task SiteFormatSynchronizationKeepsCopiedFormatsSkipsUnknownSitesAndDefaultsUnknownDeliveryFormats()
        {
            Local(@"INSERT INTO ""Sites"" VALUES ('keep-site',now(),now()), ('nodf-site',now(),now())");
            Mother(@"INSERT INTO ""DeviceCategories"" VALUES ('nodf-dc'); INSERT INTO ""FormatTypes"" VALUES ('nodf-ft');
                INSERT INTO ""Tags"" VALUES ('keep-tag',0);" + MotherSiteFormat + @"
                ('keep-sf','keep-tag','keep-site','Kept','{}',true,false,300,250,'nodf-ft','','nodf-missing','nodf-dc',0,'p','',now(),now())");
            // The first run copies keep-sf; the second run, with new formats in the mother
            // database, must keep it.
            await Service.RunJob<SiteFormatSynchronizationHostedService>();
            Mother(@"INSERT INTO ""Tags"" VALUES ('nodf-tag',0), ('nosite-tag',0);" + MotherSiteFormat + @"
                ('nodf-sf','nodf-tag','nodf-site','No delivery format','{}',true,false,300,250,'nodf-ft','','nodf-missing','nodf-dc',0,'p','',now(),now()),
                ('nosite-sf','nosite-tag','nosite-site','No site','{}',true,false,300,250,'nodf-ft','','nodf-missing','nodf-dc',0,'p','',now(),now())");
            await Service.RunJob<SiteFormatSynchronizationHostedService>();

            Assert.Single(LocalRows(@"SELECT ""Id"" FROM ""SiteFormats"" WHERE ""Id"" = 'keep-sf'"));
            // The unknown delivery format nodf-missing is stored as "1", and the empty
            // IdVideoContext stays "".
            Assert.Equal(new object[] { "1", "nodf-dc", "nodf-ft", "" }, Assert.Single(LocalRows(
                @"SELECT ""IdDeliveryFormat"",""IdDeviceCategory"",""IdFormatType"",""IdVideoContext"" FROM ""SiteFormats"" WHERE ""Id"" = 'nodf-sf'")));
            // nosite-sf is skipped because nosite-site has no local Sites row.
            Assert.Empty(LocalRows(@"SELECT ""Id"" FROM ""SiteFormats"" WHERE ""Id"" = 'nosite-sf'"));
        }

        [Fact]
        public async Task SiteFormatSynchronizationKeepsEveryTagOfASiteRemovesItsStaleFormatsAndAcceptsNullSizes()
        {
            // two-stale exists only locally, so the run must remove it.
            Local(@"INSERT INTO ""Sites"" VALUES ('two-site',now(),now());
                INSERT INTO ""SiteFormats""(""Id"",""IdSite"",""BidFloor"",""DemoMode"",""DemoWidth"",""DemoHeight"",""TagRefreshDelaySeconds"",""Cmp"",""Active"",""Archived"",""Width"",""Height"",""CreationDate"",""ModificationDate"")
                VALUES ('two-stale','two-site',0,false,0,0,0,false,true,false,1,1,now(),now())");
            // Two active tags of the same site, each with one format whose sizes is JSON null.
            Mother(@"INSERT INTO ""Tags"" VALUES ('two-tag-a',0), ('two-tag-b',0);" + MotherSiteFormat + @"
                ('two-a','two-tag-a','two-site','A','{""sizes"":null}',true,false,300,250,'1','','1','1',0,'p','',now(),now()),
                ('two-b','two-tag-b','two-site','B','{""sizes"":null}',true,false,300,250,'1','','1','1',0,'p','',now(),now())");
            await Service.RunJob<SiteFormatSynchronizationHostedService>();

            // The formats of both tags are kept, not only the site's newest one; the stale format
            // is gone, and null sizes do not stop the copy.
            Assert.Equal(new[] { new object[] { "two-a" }, new object[] { "two-b" } }, LocalRows(@"SELECT ""Id"" FROM ""SiteFormats"" WHERE ""IdSite"" = 'two-site' ORDER BY ""Id"""));
        }
    }
}
