using System.Linq;
using System.Net;
using System.Net.Http;
using MongoDB.Driver;
using Quartz;
using Quartz.Impl;
using valranix.Services.security;
using ValraNix.API.Entities;
using Xunit;

namespace ValraNix.API.Tests.Start
{
    public class StartupTests
    {
        [Fact]
        public void StartSeedsTheDataOnceOverTwoStarts()
        {
            // Stopping first makes the next start a fresh one even if another test already started
            // the host. The two starts then show that seeding on a second start adds nothing, so
            // every count below must be exactly one.
            TestHost.Stop();
            TestHost.Start();
            TestHost.Stop();
            TestHost.Start();
            var db = TestHost.Db;

            Assert.Equal(1, db.Tenant.CountDocuments(t => t.Name == "Selvedex Tenant"));
            Assert.Equal(3, db.Role.CountDocuments(r => true));
            User admin = db.Users.Find(u => u.Email == "selvedex@admin.com").Single();
            // The admin's stored password is encrypted, and it decrypts to the admin's email.
            Assert.Equal("selvedex@admin.com", EncryptProxy.Decrypt(admin.Password));
            Assert.Equal(1, db.Property.CountDocuments(p => p.Key == "acoenTCKKey"));
            Assert.Equal(1, db.Operators.CountDocuments(o => o.email == "admin@email.com"));
            Assert.Equal(30, db.SystemGeneralConfigurations.Find(c => true).Single().daysToKeepEvents);
            foreach (string name in new[] { "ConfigsToGroupsMigration", "MultiDirectoryMigration", "encryption" })
            {
                Assert.Equal(1, db.Migration.CountDocuments(m => m.Name == name));
            }
            // This is the default scheduler the program's jobs were put on, so each job must have
            // exactly one trigger after two starts.
            IScheduler scheduler = new StdSchedulerFactory().GetScheduler().Result;
            foreach (var (name, group) in new[] { ("operatorNCallsCalculatorJob", "group15"), ("NumberOfCallsDoneCalculatorJob", "group14"),
                ("rolloverCUCMPolicyJob", "CUCMJobGroup"), ("inProgressCheckerPopUpJob", "Checkers"), ("licenseSyncJob", "Checkers"),
                ("isTomcatRunningSyncJob", "GeneralAdapters"), ("removeDuplicatedEventsJob", "group9"), ("RemoveOlderEventsJob", "group11") })
            {
                Assert.Single(scheduler.GetTriggersOfJob(new JobKey(name, group)).Result);
            }
        }

        [Fact]
        public void GuardChecksTokenAndLicenceOnSelvedexPathsOnly()
        {
            string token = TestHost.SuperAdminToken();
            var client = TestHost.Client;

            // Paths under selvedex/ answer 450 without a token, 403 with a bad token, and 452 with
            // a valid super admin token. Other paths are not guarded: api/generalconfigs/ answers
            // 200 without a token.
            Assert.Equal(450, (int)client.Send(TestHost.Request(HttpMethod.Get, "selvedex/api/anything")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, client.Send(TestHost.Request(HttpMethod.Get, "selvedex/api/anything", "not-a-token")).StatusCode);
            Assert.Equal(452, (int)client.Send(TestHost.Request(HttpMethod.Get, "selvedex/api/anything", token)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, client.Send(TestHost.Request(HttpMethod.Get, "api/generalconfigs/")).StatusCode);
        }
    }
}
