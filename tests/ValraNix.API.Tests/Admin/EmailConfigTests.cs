using System.Linq;
using System.Net.Http;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using valranix.Services.security;
using Xunit;
using static ValraNix.API.Tests.Admin.AdminTestServers;

namespace ValraNix.API.Tests.Admin
{
    public class EmailConfigTests
    {
        [Fact]
        public void SmtpSettingsRoundTripWithThePasswordStoredEncrypted()
        {
            string token = AdminToken();
            var settings = new { MailServerIp = "127.0.0.1", MailServerPort = 25, MailFrom = "console@valranix.test", MailName = "ValraNix", MailPassword = "s3cret" };
            // The password is posted in plain text and comes back encrypted.
            JObject saved = JObject.Parse(Send(HttpMethod.Post, "api/emailconfigs", settings, token).body);
            string id = (string)saved["Id"];
            string encrypted = (string)saved["MailPassword"];
            Assert.Equal("s3cret", EncryptProxy.Decrypt(encrypted));
            // The body is the bare text true or false, not a JSON object.
            Assert.Equal("true", Send(HttpMethod.Get, "api/emailconfigs/configured").body);

            // Sent back unchanged the stored password stays; a new one is encrypted.
            Assert.Equal(200, Send(HttpMethod.Put, "api/emailconfigs/" + id, new { MailServerIp = "127.0.0.2", MailServerPort = 587, MailPassword = encrypted }, token).status);
            // Single fails if any other configuration is listed, so the test relies on this one
            // being the only one.
            JObject stored = (JObject)JArray.Parse(Send(HttpMethod.Get, "api/emailconfigs").body).Single();
            Assert.Equal(("127.0.0.2", encrypted), ((string)stored["MailServerIp"], (string)stored["MailPassword"]));
            // This update sends no port.
            Send(HttpMethod.Put, "api/emailconfigs/" + id, new { MailServerIp = "127.0.0.2", MailPassword = "n3w" }, token);
            Assert.Equal("n3w", EncryptProxy.Decrypt((string)JArray.Parse(Send(HttpMethod.Get, "api/emailconfigs").body)[0]["MailPassword"]));

            Assert.Equal(200, Send(HttpMethod.Delete, "api/emailconfigs/" + id).status);
            // A second delete gives 404 here, whereas the FTP and schedule endpoints give 400.
            Assert.Equal(404, Send(HttpMethod.Delete, "api/emailconfigs/" + id).status);
            Assert.Equal("false", Send(HttpMethod.Get, "api/emailconfigs/configured").body);

            // Saving a configuration keeps those of other tenants.
            TestHost.Db.selveDexConfigs.InsertOne(new selveDexConfigs { Id = ObjectId.GenerateNewId().ToString(), TenantId = "other-tenant", MailServerIp = "127.0.0.9" });
            Send(HttpMethod.Post, "api/emailconfigs", settings, token);
            Assert.Equal(1, TestHost.Db.selveDexConfigs.CountDocuments(c => c.TenantId == "other-tenant"));
        }
    }
}
