using System.Net;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    public class HighAvailabilityTests
    {
        // The MongoDB stand-in is a single server, not a replica set: no node, not part of HA, not a master.
        [Fact]
        public void SingleServerIsNotPartOfHa()
        {
            TestHost.Start();
            var client = TestHost.Client;

            // Every HA route gives the single-server answer: an empty object, no nodes, and false
            // for enable and master.
            Assert.Equal("{}", client.GetStringAsync("api/ha/").Result);
            Assert.Equal(HttpStatusCode.OK, client.GetAsync("api/ha/status").Result.StatusCode);
            Assert.Equal("{ isMaster:False, isPartOfHa:False, getNodes:}", client.GetStringAsync("api/ha/test").Result);
            Assert.Equal("false", client.GetStringAsync("api/ha/enable").Result);
            Assert.Equal("false", client.GetStringAsync("api/ha/master").Result);
            Assert.Equal("[]", client.GetStringAsync("api/ha/nodes").Result);
        }
    }
}
