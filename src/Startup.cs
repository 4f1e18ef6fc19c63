/*
 * Reads settings from environment variables and an environment-specific JSON file. It then
 * registers NLog, MVC with Newtonsoft JSON, two no-tracking PostgreSQL context factories, an open
 * CORS policy, Swagger and five timer-driven hosted services. At startup Configure migrates the
 * main database and then builds the middleware chain. It depends on the Context factory that
 * ConfigureServices registers.
 */
using Biding.Database;
using Bidding.Tag.API.Authentication;
using Bidding.Tag.API.Database.Model;
using Bidding.Tag.API.ServiceWorker;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using NLog;
using NLog.Extensions.Logging;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using System;
using System.IO;

namespace Bidding.Tag.API
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Taken directly from NLog's LogManager because DI logging does not exist yet; it is
            // the only place setup errors get reported.
            NLog.Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                var AspNetCoreEnv = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
                // Without ASPNETCORE_ENVIRONMENT nothing is registered, and the throw below lands
                // in the catch, which logs it and rethrows, so the start fails.
                if (AspNetCoreEnv is not null)
                {
                    string environmentFileName = "appsettings.json";
                    // Production reads appsettings.json, and any other name picks its own file;
                    // for example, Staging gives appsettings.Staging.json.
                    if (AspNetCoreEnv != "Production")
                        environmentFileName = $"appsettings.{AspNetCoreEnv}.json";
                    // The JSON file is added after environment variables, so its keys win on a
                    // conflict. Because it is optional, a missing file leaves only environment
                    // values, and an absent key reads as null below.
                    var config = new ConfigurationBuilder()
                    .SetBasePath(Directory.GetCurrentDirectory())
                    .AddEnvironmentVariables()
                    .AddJsonFile(environmentFileName, optional: true)
                    .Build();
                    // NLog: Setup NLog for Dependency injection
                    services.AddLogging(loggingBuilder =>
                    {
                        loggingBuilder.ClearProviders();
                        loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                        loggingBuilder.AddNLog(config);
                    });

                    services.AddMemoryCache();
                    services.AddControllers();

                    var connectionString = config.GetValue<string>("connectionString");
                    services.AddMvc().AddNewtonsoftJson();

                    // The singleton lifetime lets the singleton hosted services and Configure
                    // resolve the factory directly. NoTracking means loaded entities are not
                    // change-tracked, so any update must attach them explicitly.
                    services.AddDbContextFactory<Context>(options => options.UseNpgsql(connectionString).UseQueryTrackingBehavior(Microsoft.EntityFrameworkCore.QueryTrackingBehavior.NoTracking), ServiceLifetime.Singleton);

                    var motherConnectionString = config.GetValue<string>("motherConnectionString");
                    // A second factory for the database named by motherConnectionString, built the
                    // same way; every hosted service receives both factories.
                    services.AddDbContextFactory<BidingContext>(options => options.UseNpgsql(motherConnectionString).UseQueryTrackingBehavior(Microsoft.EntityFrameworkCore.QueryTrackingBehavior.NoTracking), ServiceLifetime.Singleton);

                    services.AddCors(options =>
                    {
                        options.AddDefaultPolicy(builder =>
                        {
                            builder.AllowAnyOrigin()
                            .AllowAnyMethod()
                            .AllowAnyHeader();

                        });

                    });

                    services.AddSwaggerGen(c => {
                        c.SwaggerDoc("v1", new OpenApiInfo { Title = "EvlaVo Tag API", Version = "v1" });
                    });

                    services.AddScoped<IUserService, UserService>();
                    // Hosted services start in registration order when the host starts, and each
                    // one fires its first run immediately.
                    services.AddHostedService<SendAdDisplaysHostedService>();
                    services.AddHostedService<SiteFormatSynchronizationHostedService>();
                    services.AddHostedService<CurrencySynchronizationHostedService>();
                    services.AddHostedService<SendTagRequestsHostedService>();
                    services.AddHostedService<SendResponseTimesHostedService>();
                    
                }
                else
                {
                    throw new Exception("Fatal error: environment not found");
                }
            }
            catch (Exception exception)
            {
                //NLog: catch setup errors
                logger.Error(exception, "Throw Exception in bidding-tag-api");
                throw;
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IDbContextFactory<Context> contextFactory)
        {
            // Applied first so that later middleware, such as HTTPS redirection, sees the client
            // address and original scheme sent by a proxy; by default only loopback proxies are
            // trusted.
            ForwardedHeadersOptions forwardedHeadersOptions = new()
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
            };

            app.UseForwardedHeaders(forwardedHeadersOptions);

            app.UseAuthentication();
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            using (var context = contextFactory.CreateDbContext())
            {
                // Applies pending migrations for Context only, before the server takes requests;
                // an exception here stops startup.
                context.Database.Migrate();
            }
            app.UseStaticFiles();

            app.UseHttpsRedirection();

            app.UseRouting();

            app.UseAuthorization();

            // Sits between UseRouting and UseEndpoints so the default policy applies to matched
            // controller endpoints.
            app.UseCors();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // Comes after the endpoints, so it serves only requests that no controller route
            // matched, such as /swagger/v1/swagger.json.
            app.UseSwagger();
            app.UseSwaggerUI(c => {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "EvlaVo tag API V1");
            });
        }
    }
}
