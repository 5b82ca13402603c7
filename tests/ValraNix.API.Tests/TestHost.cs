using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
using valranix;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraNix.API.Tests
{
    // Runs the program as Program and Startup join it (127.0.0.1:5005) against a fresh database of the
    // MongoDB stand-in that tests/run.sh starts (VALRANIX_TEST_MONGO, else config.json's server).
    public static class TestHost
    {
        private static IWebHost host;

        /// <summary>
        /// A module initializer runs before any test code uses this assembly. So the program reads
        /// a new database, valranix_test_ plus 32 hex digits, on every test run, and no data is
        /// left over from earlier runs.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTestDatabase()
        {
            var config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("config.json").Build();
            Program.ConfigurationApp = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MongoDB:ConnectionString"] = Environment.GetEnvironmentVariable("VALRANIX_TEST_MONGO") ?? config["MongoDB:ConnectionString"],
                ["MongoDB:Database"] = "valranix_test_" + Guid.NewGuid().ToString("N")
            }).Build();
        }

        public static HttpClient Client { get; } = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5005/") };

        /// <summary>
        /// Created once, after UseTestDatabase has set the configuration.
        /// </summary>
        public static IMongoContext Db { get; } = new MongoContext();

        // Starts the program once for the tests that call its routes.
        public static void Start()
        {
            // Start does nothing while a host is running, so any test may call it.
            if (host == null)
            {
                host = Program.CreateWebHostBuilder(new string[0]).Build();
                host.Start();
            }
        }

        // Stops the program and forgets the keys it loaded, as a new process would start without them.
        public static void Stop()
        {
            // Stop may be called when nothing was started.
            host?.StopAsync().Wait();
            host?.Dispose();
            host = null;
            EncryptProxy.ProviderKey.Clear();
        }

        public static string SuperAdminToken()
        {
            Start();
            // Takes the first user returned, and its tenant, as the super admin.
            User admin = UserModel.GetInstance().GetAllUsers()[0];
            return TokenService.GenerateToken(new Token { LoginId = admin.Email, UserName = admin.UserName, TenantId = admin.TenantId });
        }

        public static HttpRequestMessage Request(HttpMethod method, string path, string token = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
            {
                // The value is the bare token with no scheme before it. It is added without header
                // validation so that it is sent exactly as given.
                request.Headers.TryAddWithoutValidation("Authorization", token);
            }
            return request;
        }
    }
}
