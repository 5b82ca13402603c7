using System.Net;
using System.Net.Http;
using System.Text;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    // The licence stand-in refuses everything: the routes answer as the code does for a server without a licence.
    public class LicenseTests
    {
        private static HttpResponseMessage Send(HttpMethod method, string path, string json = null, string token = null)
        {
            TestHost.Start();
            var request = TestHost.Request(method, path, token);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return TestHost.Client.Send(request);
        }

        private static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void RoutesAnswerTheRefusal()
        {
            var info = JObject.Parse(Text(Send(HttpMethod.Get, "api/license")));
            // The hardware id is still reported with no licence information.
            Assert.Equal(LicenseService.Current().GetHardwareID(), (string)info["Hid"]);
            Assert.Null(info["LicenseInformation"]);
            Assert.Null(JObject.Parse(Text(Send(HttpMethod.Get, "api/license/features")))["Hid"]);
            Assert.Equal("false", Text(Send(HttpMethod.Get, "api/license/maximumReached")));
            var credits = Send(HttpMethod.Get, "api/license/maxcredits");
            Assert.Equal(HttpStatusCode.BadRequest, credits.StatusCode);
            Assert.Equal("Invalid License", Text(credits));
            Assert.Equal("false", Text(Send(HttpMethod.Get, "api/license/islicenseServerReachable")));
            // weburl echoes the "Server" app setting.
            Assert.Equal(System.Configuration.ConfigurationManager.AppSettings["Server"], Text(Send(HttpMethod.Get, "api/license/weburl")));

            string purchaser = "{\"VolumeLicenseKey\":\"KEY\",\"LicenseInformation\":{\"purchaserFirstName\":\"Ann\",\"purchaserLastName\":\"Lee\",\"purchaserEmail\":\"ann@example.test\",\"purchaserCompany\":\"Example\"}}";
            // Both the trial request and activation answer the NOT_LICENSED status as its integer
            // value.
            string refused = ((int)mirovik.license.core.data.LicenseStatus.NOT_LICENSED).ToString();
            Assert.Equal(refused, Text(Send(HttpMethod.Post, "api/license/getTrialVLK", purchaser)));
            Assert.Equal(refused, Text(Send(HttpMethod.Post, "api/license", purchaser)));
        }

        [Fact]
        public void UploadedLicenceFileIsRefused()
        {
            TestHost.Start();
            // The token is built directly for the first stored user.
            User admin = UserModel.GetInstance().GetAllUsers()[0];
            string token = TokenService.GenerateToken(new Token { LoginId = admin.Email, UserName = admin.Email, TenantId = admin.TenantId });
            var request = TestHost.Request(HttpMethod.Post, "api/license/upload", token);
            request.Content = new MultipartFormDataContent { { new ByteArrayContent(Encoding.ASCII.GetBytes("not a licence")), "file", "license.fl" } };

            var response = TestHost.Client.Send(request);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("No valid licence is installed on this server", Text(response));
        }

        [Fact]
        public void StoredLicenceRecordIsUpdated()
        {
            // A new id keeps this record separate from any other stored licence.
            string id = ObjectId.GenerateNewId().ToString();
            TestHost.Start();
            TestHost.Db.License.InsertOne(new License { Id = id, Name = "old" });

            // Updating the stored record needs the super-admin token.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/license/" + id, "{\"Id\":\"" + id + "\",\"Name\":\"new\"}", TestHost.SuperAdminToken()).StatusCode);
            Assert.Equal("new", LicenseModel.GetInstance().GetLicense(id).Name);
        }
    }
}
