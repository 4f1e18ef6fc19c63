/*
 * Tests run against the shared service fixture. The start test checks that the local database
 * holds the seven tables, that Swagger JSON and UI are served, and that a cross-origin request
 * gets a wildcard allow-origin. Another test checks that a start without an environment throws and
 * logs the fatal message. A separate class checks Fahrenheit conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Bidding.Tag.API.Tests
{
    /// <summary>
    /// Joins the "service" collection, so it shares the one ServiceFixture and its tests do not run
    /// in parallel with others there.
    /// </summary>
    [Collection("service")]
    public class StartTests
    {
        readonly ServiceFixture Service;

        public StartTests(ServiceFixture service)
        {
            Service = service;
        }

        [Fact]
        public async Task StartMigratesTheLocalDatabaseAndServesSwaggerWithOpenCors()
        {
            var tables = ServiceFixture.Rows(ServiceFixture.Local, "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'");
            // Superset lets the schema hold other tables besides these seven.
            Assert.Superset(new HashSet<string> { "AdDisplays", "SiteFormats", "Currencies", "TagRequests", "ResponseTimes", "Sites", "AdUnits" },
                tables.Select(t => (string)t[0]).ToHashSet());

            var swagger = await Service.Client.GetStringAsync("/swagger/v1/swagger.json");
            Assert.Contains("\"/SiteFormat/{id}\"", swagger);
            Assert.True((await Service.Client.GetAsync("/swagger/index.html")).IsSuccessStatusCode);

            var request = new HttpRequestMessage(HttpMethod.Get, "/swagger/v1/swagger.json");
            request.Headers.Add("Origin", "http://publisher.example");
            Assert.Equal("*", Assert.Single((await Service.Client.SendAsync(request)).Headers.GetValues("Access-Control-Allow-Origin")));
        }

        [Fact]
        public void StartWithoutEnvironmentLogsTheFatalErrorAndFails()
        {
            // The variable is process-wide; finally restores "Test" so later hosts still start.
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
            try
            {
                Assert.Equal("Fatal error: environment not found", Assert.ThrowsAny<Exception>(() => ServiceFixture.StartHost()).Message);
                Assert.Contains(ServiceFixture.Log.Lines(), l => l.Contains("Fatal error: environment not found"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Test");
            }
        }
    }

    public class WeatherForecastTests
    {
        [Fact]
        public void TemperatureFTruncatesTheConversion()
        {
            // Exactly, 20 °C is 20 * 9 / 5 + 32 = 68 °F, so 67 shows the result is truncated below
            // the true value.
            Assert.Equal(67, new WeatherForecast { TemperatureC = 20 }.TemperatureF);
        }
    }
}
