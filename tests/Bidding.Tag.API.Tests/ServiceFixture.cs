using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using NLog.Targets;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Bidding.Tag.API.Tests
{
    // The service as Program builds it, on a TestServer, against fresh databases on the local
    // PostgreSQL that scripts/start-postgres.sh starts; settings come from environment variables,
    // since no appsettings.Test.json exists.
    public class ServiceFixture : IDisposable
    {
        public const string Server = "Host=127.0.0.1;Port=5432;Username=postgres;Database=";
        public const string Local = Server + "bidding_tag_test";
        public const string Mother = Server + "biding_test";
        public static readonly LogLines Log = new() { Layout = "${logger}|${message} ${exception}" };

        public IHost Host { get; }
        public HttpClient Client { get; }

        static ServiceFixture()
        {
            LogManager.Configuration.AddRuleForAllLevels(Log);
            LogManager.ReconfigExistingLoggers();
        }

        public ServiceFixture()
        {
            foreach (var db in new[] { "bidding_tag_test", "biding_test" })
                Sql(Server + "postgres", $"DROP DATABASE IF EXISTS {db} WITH (FORCE); CREATE DATABASE {db}");
            Sql(Mother, File.ReadAllText("mother.sql"));
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Test");
            Environment.SetEnvironmentVariable("connectionString", Local);
            Environment.SetEnvironmentVariable("motherConnectionString", Mother);
            Host = StartHost();
            Client = Host.GetTestClient();
            // The five timed jobs fire at start; let those first runs end before any test.
            foreach (var service in Host.Services.GetServices<IHostedService>().Where(s => s.GetType().Namespace.EndsWith("ServiceWorker")))
                WaitForRuns(service.GetType(), 1);
        }

        public static IHost StartHost() =>
            Program.CreateHostBuilder(new string[0]).ConfigureWebHost(web => web.UseTestServer()).Start();

        public static void Sql(string connectionString, string sql)
        {
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        public static List<object[]> Rows(string connectionString, string sql)
        {
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var reader = new NpgsqlCommand(sql, connection).ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        // A run of a timed job logs "Begin ..." and then one closing line, success or error.
        static int Runs(Type service) =>
            Log.Lines().Count(l => l.StartsWith(service.FullName + "|") && !l.Contains("|Begin "));

        static void WaitForRuns(Type service, int runs)
        {
            for (int i = 0; i < 600 && Runs(service) < runs; i++)
                Thread.Sleep(100);
            Assert.True(Runs(service) >= runs, service.Name + " did not finish its run");
        }

        // Starts the hosted service again as the host starts it: its timer fires one run at once.
        public async Task RunJob<T>() where T : IHostedService
        {
            int runs = Runs(typeof(T));
            await Host.Services.GetServices<IHostedService>().OfType<T>().Single().StartAsync(CancellationToken.None);
            WaitForRuns(typeof(T), runs + 1);
        }

        public void Dispose()
        {
            Host.StopAsync().Wait();
            Host.Dispose();
        }
    }

    // The jobs log from their own threads while a test reads, so lines are kept and copied under
    // one lock (MemoryTarget's list is not safe to copy while a line is added).
    public class LogLines : TargetWithLayout
    {
        readonly List<string> lines = new();

        protected override void Write(LogEventInfo logEvent)
        {
            lock (lines)
                lines.Add(RenderLogEvent(Layout, logEvent));
        }

        public string[] Lines()
        {
            lock (lines)
                return lines.ToArray();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
