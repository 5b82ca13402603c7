using System.Linq;
using System.Net;
using System.Net.Http;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using ValraNix.API.Services;
using Xunit;
using static ValraNix.API.Tests.Cucm.CucmSetup;

namespace ValraNix.API.Tests.Cucm
{
    /// <summary>
    /// Tests of the api/configurations routes and the AXL roll-over job, run against the CUCM
    /// server on Live, with Dead as an address that never answers.
    /// </summary>
    public class ConfigurationsTests
    {
        [Fact]
        public void ConfigurationIsCreatedReadListedSearchedUpdatedAndDeleted()
        {
            var body = new { Name = "crud-cucm", Description = "edited later", AxlServer1 = "localhost", AxlServiceUsername = "axladmin",
                AxlServicePassword = "axlpass", CucmServer1 = "localhost" };
            // An AxlVersion in the answer shows that the create call reached the AXL server on
            // localhost before it saved.
            var created = Call(HttpMethod.Post, "api/configurations", body).Json();
            string id = (string)created["Id"];
            Assert.Equal("12.5.1.11900(146)", (string)created["AxlVersion"]);
            // The password is stored encrypted, and decrypting it must give back the posted text.
            Assert.Equal("axlpass", EncryptProxy.Decrypt(ConfigurationModel.GetInstance().GetConfiguration(id).AxlServicePassword));
            // The same body posted again is refused with 400. So is another name on the same AXL
            // server.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "api/configurations", body).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "api/configurations", new { Name = "other", AxlServer1 = "localhost" }).StatusCode);

            Assert.Equal("crud-cucm", (string)Call(HttpMethod.Get, "api/configurations/" + id).Json()["Name"]);
            var other = new TenantCaller();
            // A caller from another tenant gets an empty body instead of the configuration.
            Assert.Equal("", other.Call(HttpMethod.Get, "api/configurations/" + id, null, out _));
            Assert.Contains(Call(HttpMethod.Get, "api/configurations/0/100").Json()["Items"], c => (string)c["Id"] == id);
            // The body is a JSON string matched against part of the name. "crud-cu" must find
            // exactly this one configuration.
            Assert.Equal(id, (string)Call(HttpMethod.Post, "api/configurations/search/0/10", "\"crud-cu\"").Json()["Items"].Single()["Id"]);

            // This group uses the configuration, so the update must mark it to be synced again.
            Group group = NewGroup(id);
            var changed = Call(HttpMethod.Get, "api/configurations/" + id).Json();
            changed["AxlServer2"] = "127.0.0.8";
            // The LDAP password is sent in plain text, and the update must store it encrypted.
            changed["listConfigurationDS"] = JToken.FromObject(new[] { new { DirectorySourceId = NewId(), DirectorySourceLDAPPassword = "ldappass" } });
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Put, "api/configurations/" + id, changed.ToString()).StatusCode);
            Assert.Equal("127.0.0.8", ConfigurationModel.GetInstance().GetConfiguration(id).AxlServer2);
            Assert.Equal("ldappass", EncryptProxy.Decrypt(ConfigurationModel.GetInstance().GetConfiguration(id).listConfigurationDS[0].DirectorySourceLDAPPassword));
            Assert.Equal(valranix.Entities.Schedule.SYNC_STATUS_TOBESYNCH, GroupModel.GetInstance().GetGroup(group.Id).SyncStatus);
            TestHost.Db.Groups.DeleteOne(g => g.Id == group.Id);

            // A delete from another tenant must leave the configuration in place.
            other.Call(HttpMethod.Delete, "api/configurations/" + id, null, out _);
            Assert.NotNull(ConfigurationModel.GetInstance().GetConfiguration(id));
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete, "api/configurations/" + id).StatusCode);
            Assert.Null(ConfigurationModel.GetInstance().GetConfiguration(id));
            // Deleting an id that is already gone answers 500, not 404.
            Assert.Equal(HttpStatusCode.InternalServerError, Call(HttpMethod.Delete, "api/configurations/" + id).StatusCode);
        }

        [Fact]
        public void TestRuleAnswersTheRuleWithTheTransformedNumber()
        {
            // Spaces and dashes are dropped, leaving the 11 digits "95550102000". The leading 9 is
            // removed and "00" is put in front, giving "005550102000".
            var rule = Call(HttpMethod.Post, "api/configurations/testRule",
                new { numberBeginsWith = "9", numberOfDigits = 11, digitsToBeRemoved = 1, prefixPattern = "00", numberToTest = "9 555 010-2000" }).Json();

            Assert.Equal("005550102000", (string)rule["testResult"]);
        }

        [Fact]
        public void DialRuleChangesOnlyNumbersWithItsLeadingDigitsAndLength()
        {
            // Only a number that starts with "9" and is exactly 5 digits long loses its first
            // digit and gets "+34" in front.
            var service = new DialDirTestRuleService(new DialDirRule { numberBeginsWith = "9", numberOfDigits = 5, digitsToBeRemoved = 1, prefixPattern = "+34" });

            Assert.Equal("+341234", service.TransformNumber("91234"));
            Assert.Equal("81234", service.TransformNumber("81234"));
            // With six digits the length does not match, so the number is left unchanged.
            Assert.Equal("912345", service.TransformNumber("912345"));
            // With only digitsToBeRemoved and prefixPattern set, the rule still applies. Removing
            // 9 of the 3 digits leaves only the prefix.
            Assert.Equal("+34", new DialDirTestRuleService(new DialDirRule { digitsToBeRemoved = 9, prefixPattern = "+34" }).TransformNumber("123"));
        }

        [Fact]
        public void ValidateAxlCucmConfigAcceptsTheStandInAndRefusesWrongPasswords()
        {
            // AxlServer1 never answers, so validation has to fall through to AxlServer2.
            var config = new { CucmServer1 = Live, CucmApplicationUsername = "jtapiapp", CucmApplicationPassword = "jtapipass",
                AxlServer1 = Dead, AxlServer2 = Live, AxlServiceUsername = "axladmin", AxlServicePassword = "axlpass" };
            var response = Call(HttpMethod.Post, "api/configurations/validateAXLCUCMConfig", config);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("true", response.Text());

            // This body has no AXL fields at all, and the application-user failure is reported.
            Assert.StartsWith("Failed configuration in CUCM for application user", Call(HttpMethod.Post, "api/configurations/validateAXLCUCMConfig",
                new { config.CucmServer1, config.CucmApplicationUsername, CucmApplicationPassword = "wrong" }).Text());
            // With a good application user and a wrong AXL password, the service-account message
            // is returned instead.
            Assert.StartsWith("Failed configuration in CUCM for service account", Call(HttpMethod.Post, "api/configurations/validateAXLCUCMConfig",
                new { config.CucmServer1, config.CucmApplicationUsername, config.CucmApplicationPassword, AxlServer1 = Live,
                    config.AxlServiceUsername, AxlServicePassword = "wrong" }).Text());
        }

        [Fact]
        public void RollOverCUCMPolicyKeepsTheFirstAxlServerThatAnswers()
        {
            // Starts the host directly, because this test uses the models before making any HTTP
            // call.
            TestHost.Start();
            var config = ConfigurationModel.GetInstance().AddConfiguration(new Configuration
            {
                Name = "rollover-" + NewId(), AxlServer1 = Dead, AxlServer2 = Live, IpToUseForAxlCUCM = Dead,
                AxlServiceUsername = "axladmin", AxlServicePassword = "axlpass"
            }, NewId());   // another tenant: the same servers as the shared configuration are allowed there

            // Runs the job once with a null context and waits for it to finish.
            new RollOverCUCMPolicy().Execute(null).Wait();

            Configuration saved = ConfigurationModel.GetInstance().GetConfiguration(config.Id);
            // The unanswered IpToUseForAxlCUCM is replaced with AxlServer2, the first server that
            // answers, and the version that server reports is stored.
            Assert.Equal(Live, saved.IpToUseForAxlCUCM);
            Assert.Equal("12.5", saved.AxlVersion);
            // Saving must leave the password encrypted only once, so it still decrypts to the
            // original.
            Assert.Equal("axlpass", EncryptProxy.Decrypt(saved.AxlServicePassword));
        }
    }
}
