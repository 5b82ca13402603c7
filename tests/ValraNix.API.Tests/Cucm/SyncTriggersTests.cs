using System.Linq;
using System.Net;
using System.Net.Http;
using MongoDB.Driver;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Xunit;
using static ValraNix.API.Tests.Cucm.CucmSetup;

namespace ValraNix.API.Tests.Cucm
{
    public class SyncTriggersTests
    {
        /// <summary>
        /// Both servers record every request they get. Tests count the records first and look only
        /// at the new ones, because other tests send to these servers too.
        /// </summary>
        private const string Web = "http://127.0.0.1:18080/received";
        private const string ApplicationKit = "https://127.0.0.1:1111/received";

        [Fact]
        public void FullSyncReachesTheSelvedexWebService()
        {
            int before = Get(Web).Count();

            // The string "{}" is sent exactly as given.
            Assert.Equal("true", Call(HttpMethod.Post, "api/configurations/fullsync/", "{}").Text());

            Assert.Equal("/selvedex-core/api/config/fullsync", (string)Get(Web).Skip(before).Single()["path"]);
        }

        [Fact]
        public void WebSyncUpByGroupWaitsForSyncingGroupsThenReachesWebAndApplicationKit()
        {
            // A waiting group with no configuration must not block the call.
            NewGroup(null, status: valranix.Entities.Schedule.SYNC_STATUS_WAINTING);   // without a configuration: not counted
            Group syncing = NewGroup(ConfigId, status: valranix.Entities.Schedule.SYNC_STATUS_WAINTING);
            // A waiting group on a configuration makes the call answer 400.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "api/configurations/websyncupbygroup/", "{}").StatusCode);
            // The blocking group is removed so the second call can go through.
            TestHost.Db.Groups.DeleteOne(g => g.Id == syncing.Id);
            int web = Get(Web).Count(), kit = Get(ApplicationKit).Count();

            Assert.Equal("true", Call(HttpMethod.Post, "api/configurations/websyncupbygroup/", "{}").Text());

            Assert.Equal("/selvedex-core/api/config/websyncup", (string)Get(Web).Skip(web).Single()["path"]);
            Assert.Contains(Get(ApplicationKit).Skip(kit), r => (string)r["method"] == "POST" && (string)r["path"] == "/syncdone/websyncup");
        }

        [Fact]
        public void WebSyncUpByConfigSendsTheIdleConfigurationsToTheConsoleServerPeer()
        {
            NewGroup(ConfigId);
            // A second configuration whose group is syncing. It must be left out of the message to
            // the peer.
            Group syncing = NewGroup(ConfigurationModel.GetInstance().AddConfiguration(new Configuration { Name = "busy-" + NewId() }, TenantId).Id,
                status: valranix.Entities.Schedule.SYNC_STATUS_SYNCHING);
            int before = PeerReceived().Count;

            var response = Call(HttpMethod.Post, "api/configurations/websyncupbyconfig/", new { Configs = new[] { ConfigId, syncing.ConfigurationId } });
            // Deleted before the assertions, so a failed assertion does not leave a syncing group
            // behind for other tests.
            TestHost.Db.Groups.DeleteOne(g => g.Id == syncing.Id);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string sent = PeerReceived().Skip(before).Single();
            // The exact text on the wire, including the space after "receiver":0,.
            Assert.Equal("{\"receiver\":0, \"payload\":{\"configs\":[\"" + ConfigId + "\"],\"Name\":\"SyncGroupInfoEvent\"}}", sent);
            // An empty list of configurations answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "api/configurations/websyncupbyconfig/", new { Configs = new string[0] }).StatusCode);
        }

        [Fact]
        public void SyncDoneSetsTheGroupsStatus()
        {
            Group group = NewGroup(ConfigId, status: valranix.Entities.Schedule.SYNC_STATUS_TOBESYNCH);

            Assert.Equal("true", Call(HttpMethod.Post, "api/configurations/syncdone/" + group.Id, new { status = "Up to date" }).Text());

            // The status text is stored exactly as it was sent.
            Assert.Equal("Up to date", GroupModel.GetInstance().GetGroup(group.Id).SyncStatus);
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "api/configurations/syncdone/" + NewId(), new { status = "Up to date" }).StatusCode);
        }

        [Fact]
        public void LogRelayEchoesTheAppAndSystemLines()
        {
            // Each route answers with the body it received.
            Assert.Equal("{\"level\":\"error\",\"message\":\"CTI link lost\"}",
                Call(HttpMethod.Post, "api/v1/logs/app", new { level = "error", message = "CTI link lost" }).Text());
            Assert.Equal("{\"cpu\":93}", Call(HttpMethod.Post, "api/v1/logs/system", new { cpu = 93 }).Text());
        }
    }
}
