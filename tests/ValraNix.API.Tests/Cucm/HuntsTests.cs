using System.Net;
using MongoDB.Driver;
using System.Net.Http;
using System.Threading;
using valranix.Services.security;
using ValraNix.API.Entities;
using Xunit;
using static ValraNix.API.Tests.Cucm.CucmSetup;

namespace ValraNix.API.Tests.Cucm
{
    public class HuntsTests
    {
        [Fact]
        public void HuntsGiveTheGroupsQueueSettingsAndHLogLogsTheOperatorsDeviceInAndOut()
        {
            Group group = NewGroup(ConfigId);
            group.QueueServerURL = "http://127.0.0.1:18443/perfmonservice2/services/PerfmonService";
            group.QueueUsername = "axladmin";
            // Encrypted here the same way the API stores the password, because the group is
            // written straight to the database.
            group.QueuePassword = EncryptProxy.Encrypt("axlpass");
            group.QueueHuntPilotNumbers = "3000";
            TestHost.Db.Groups.ReplaceOne(g => g.Id == group.Id, group);
            // The operator's login is the email, so TokenFor(op.email) makes the hunts calls act
            // as this operator.
            var op = new Operator { Id = NewId(), email = "op-" + NewId() + "@example.test", GroupId = group.Id, TenantId = TenantId,
                Device = new Device { Name = "CSFOPERATOR3" } };
            TestHost.Db.Operators.InsertOne(op);

            var queue = Call(HttpMethod.Get, "api/hunts/" + group.Id).Json();
            Assert.Equal("3000", (string)queue["QueueHuntPilotNumbers"]);
            // A caller in the same tenant gets the password decrypted, while another tenant gets
            // none.
            Assert.Equal("axlpass", (string)queue["QueuePassword"]);
            Assert.Null((string)new TenantCaller().Get("api/hunts/" + group.Id)["QueuePassword"]);

            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/hunts/on", token: TokenFor(op.email)).StatusCode);
            Assert.True(HLogBecomes(true));
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/hunts/off", token: TokenFor(op.email)).StatusCode);
            Assert.True(HLogBecomes(false));
            // Only "on" and "off" are accepted.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "api/hunts/maybe", token: TokenFor(op.email)).StatusCode);
        }

        // The live HLog state of the operator's device on the CUCM stand-in, after the update and apply HlogIn sends.
        private static bool HLogBecomes(bool state)
        {
            // Checks up to 50 times, 100 ms apart, for about 5 s in all, because the HLog change
            // may reach the server after the call returns.
            for (int i = 0; i < 50 && (bool)Get("http://127.0.0.1:18443/hlog")["CSFOPERATOR3"] != state; i++) Thread.Sleep(100);
            return (bool)Get("http://127.0.0.1:18443/hlog")["CSFOPERATOR3"] == state;
        }
    }
}
