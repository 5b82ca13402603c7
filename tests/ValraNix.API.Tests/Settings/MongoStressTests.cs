using System.Net;
using System.Net.Http;
using System.Threading;
using MongoDB.Driver;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    public class MongoStressTests
    {
        // The load test's threads write their web console events (tenant "900"); their MySQL searches on the
        // placeholder server fail, are logged, and the program keeps serving.
        [Fact]
        public void LoadTestWritesEventsAndTheProgramKeepsServing()
        {
            // Starting the host and posting to api/mongoStress/ must come first; the answer is
            // expected while the load test's threads are still running.
            TestHost.Start();
            Assert.Equal(HttpStatusCode.OK, TestHost.Client.Send(TestHost.Request(HttpMethod.Post, "api/mongoStress/")).StatusCode);

            // Polls at most 100 times at 100 ms, about 10 s, and stops as soon as one tenant "900"
            // event is stored.
            for (int i = 0; i < 100 && TestHost.Db.ConsoleEventWeb.CountDocuments(e => e.TenantId == "900") == 0; i++)
            {
                Thread.Sleep(100);
            }
            // The extra 2 s keeps the check of api/generalconfigs/ until after the failing
            // searches have had time to run.
            Thread.Sleep(2000);
            var stored = TestHost.Db.ConsoleEventWeb.Find(e => e.TenantId == "900").First();
            Assert.Equal("StartRealtimeCdrEvent", stored.EventName);
            Assert.Equal("900", stored.CalledAddress);
            Assert.Equal(HttpStatusCode.OK, TestHost.Client.Send(TestHost.Request(HttpMethod.Get, "api/generalconfigs/")).StatusCode);
        }
    }
}
