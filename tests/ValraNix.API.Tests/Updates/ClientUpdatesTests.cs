using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests.Updates
{
    // Client update catalogue, client versions, installer package, server update info and operator aspect,
    // called as a client calls them. Uploaded files go to the updates folder of the settings (test output folder).
    public class ClientUpdatesTests : IDisposable
    {
        /// <summary>
        /// Names are appended to this path by plain concatenation, so it must end with a separator.
        /// </summary>
        private static readonly string updates = ConfigurationManager.AppSettings["updatesPath"];

        /// <summary>
        /// Runs after each test and removes the uploaded Setup_* files and the Packages folder.
        /// Otherwise later uploads would meet files left by earlier tests.
        /// </summary>
        public void Dispose()
        {
            foreach (string file in System.IO.Directory.GetFiles(updates, "Setup_*")) File.Delete(file);
            if (System.IO.Directory.Exists(updates + "Packages")) System.IO.Directory.Delete(updates + "Packages", true);
        }

        private static HttpResponseMessage Send(HttpMethod method, string path, string token, HttpContent content = null)
        {
            HttpRequestMessage request = TestHost.Request(method, path, token);
            request.Content = content;
            return TestHost.Client.Send(request);
        }

        private static JToken Json(HttpResponseMessage response) => JToken.Parse(response.Content.ReadAsStringAsync().Result);

        private static byte[] Bytes(HttpResponseMessage response) => response.Content.ReadAsByteArrayAsync().Result;

        private static StringContent Body(object value) =>
            new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>
        /// Random contents let a download be compared byte for byte with what was uploaded.
        /// </summary>
        private static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            new Random().NextBytes(bytes);
            return bytes;
        }

        // An update made and its installer file uploaded through the routes; gives its id.
        private static string UploadUpdate(string token, string fileName, byte[] installer)
        {
            // The update is created first to get an id. The file is then uploaded against that id
            // as the multipart field "file".
            string id = (string)Json(Send(HttpMethod.Post, "api/availableupdates/", token, Body(new { Name = "Client " + fileName })))["Id"];
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(installer), "file", fileName);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/availableupdates/uploadfile/" + id, token, form).StatusCode);
            return id;
        }

        // A group with one operator (no route of this program makes them) and the operator's token.
        private static (Group group, Operator op, string token) GroupWithOperator()
        {
            // The group and operator go in the first user's tenant, the same tenant as the super
            // admin token.
            string tenant = UserModel.GetInstance().GetAllUsers()[0].TenantId;
            Group group = GroupModel.GetInstance().AddGroup(new Group { Name = "g" + ObjectId.GenerateNewId(), TenantId = tenant }, tenant);
            Operator op = OperatorModel.GetInstance().AddOperator(new Operator { Email = group.Name + "@op.example", GroupId = group.Id }, tenant);
            return (group, op, TokenService.GenerateToken(new Token { LoginId = op.Email, UserName = op.Email, TenantId = tenant }));
        }

        [Fact]
        public void UploadedUpdateIsListedFoundByVersionDownloadedAndDeleted()
        {
            string token = TestHost.SuperAdminToken();
            byte[] installer = RandomBytes(3000);
            string id = UploadUpdate(token, "Setup_4.1.28.exe", installer);

            JToken listed = Json(Send(HttpMethod.Get, "api/availableupdates/0/50", token))["Items"].Single(i => (string)i["Id"] == id);
            // The version comes from the file name: Setup_4.1.28.exe gives 4.1.28.
            Assert.Equal("4.1.28", (string)listed["Version"]);
            // The search term is sent as a JSON string body.
            Assert.Equal(id, (string)Json(Send(HttpMethod.Post, "api/availableupdates/search/0/50", token, Body("Setup_4.1.28")))["Items"].Single()["Id"]);
            Assert.Equal(id, (string)Json(Send(HttpMethod.Get, "api/availableupdates/4.1.28", token))["Id"]);
            HttpResponseMessage download = Send(HttpMethod.Get, "api/availableupdates/getupdate/4.1.28", token);
            Assert.Equal(installer, Bytes(download));
            Assert.Equal("Setup_4.1.28.exe", download.Content.Headers.ContentDisposition.FileName);

            var changed = new { Name = "Client renamed", Path = "Setup_4.1.28", Version = "4.1.28" };
            Assert.Equal("Client renamed", (string)Json(Send(HttpMethod.Put, "api/availableupdates/" + id, token, Body(changed)))["Name"]);
            // A token of another tenant cannot delete this update.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Delete, "api/availableupdates/" + id, new TenantCaller().Token).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/availableupdates/" + id, token).StatusCode);
            // The stored file is named without its extension, and deleting the update removes it.
            Assert.False(File.Exists(updates + "Setup_4.1.28"));
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/availableupdates/4.1.28", token).StatusCode);
            // Once the update is deleted, finding it by version or deleting it again answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Delete, "api/availableupdates/" + id, token).StatusCode);
        }

        [Fact]
        public void UpdateNameInUseIsRefused()
        {
            string token = TestHost.SuperAdminToken();
            var update = new { Name = "Client " + ObjectId.GenerateNewId() };
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/availableupdates/", token, Body(update)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/availableupdates/", token, Body(update)).StatusCode);
        }

        [Fact]
        public void ClientVersionIsRegisteredAndOfferedItsGroupsNewerVersion()
        {
            string token = TestHost.SuperAdminToken();
            string update = UploadUpdate(token, "Setup_6.2.10.exe", RandomBytes(10));
            var (group, op, _) = GroupWithOperator();
            // makeItGeneral sets this update as AvailableVersion on the groups, including the
            // group just made.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/clientversion/makeItGeneral/" + update, token).StatusCode);
            Assert.Equal(update, GroupModel.GetInstance().GetGroup(group.Id).AvailableVersion);

            // The client registers 6.2.9, below the update's 6.2.10, so checkupdates must offer
            // the update.
            string id = (string)Json(Send(HttpMethod.Post, "api/clientversion/", token, Body(new { Hid = "hw-" + op.Id, Version = "6.2.9", OperatorId = op.Id })))["Id"];
            JToken check = Json(Send(HttpMethod.Get, $"api/clientversion/checkupdates/hw-{op.Id}/{op.Id}", token));
            Assert.Equal("A new version is available", (string)check["Message"]);
            Assert.Equal(update, (string)check["dataObject"].Single()["Id"]);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/clientversion/" + id, token, Body(new { Hid = "hw-" + op.Id, Version = "6.2.10", OperatorId = op.Id })).StatusCode);
            Assert.Equal("6.2.10", (string)Json(Send(HttpMethod.Get, $"api/clientversion/hw-{op.Id}/{op.Id}", token))["Version"]);
            Assert.Contains(Json(Send(HttpMethod.Get, "api/clientversion", token)), c => (string)c["Id"] == id);
            Assert.Equal("No new version available", (string)Json(Send(HttpMethod.Get, $"api/clientversion/checkupdates/hw-{op.Id}/{op.Id}", token))["Message"]);

            // An unknown hardware id, or an unknown client version id, answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, $"api/clientversion/checkupdates/hw-none/{op.Id}", token).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/clientversion/" + ObjectId.GenerateNewId(), token, Body(new { Hid = "x" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/clientversion/" + id, token).StatusCode);
            Assert.Null(ClientVersionModel.GetInstance().GetClientVersion(id));
        }

        [Fact]
        public void CheckForUpdatesComparesVersionsNumberByNumber()
        {
            string token = TestHost.SuperAdminToken();
            string update = UploadUpdate(token, "Setup_8.10.2.exe", RandomBytes(10));
            var (_, op, _) = GroupWithOperator();
            Send(HttpMethod.Put, "api/clientversion/makeItGeneral/" + update, token);

            // Versions compare number by number, not as text. 8.9.5 is older than 8.10.2 because 9
            // < 10, though "8.9" sorts after "8.10" as a string. 9 is newer, and an equal version
            // is not offered.
            foreach (var (client, offered) in new[] { ("8.9.5", true), ("7.11.0", true), ("8.10.1", true), ("8.10.2", false), ("8.10.3", false), ("8.11.0", false), ("9", false) })
            {
                // A second POST for the same hardware id and operator updates the registered version.
                Send(HttpMethod.Post, "api/clientversion/", token, Body(new { Hid = "hw-" + op.Id, Version = client, OperatorId = op.Id }));
                string message = (string)Json(Send(HttpMethod.Get, $"api/clientversion/checkupdates/hw-{op.Id}/{op.Id}", token))["Message"];
                Assert.True(offered == (message == "A new version is available"), client + ": " + message);
            }
            // The seven POSTs above leave a single registration for the operator.
            Assert.Single(ClientVersionModel.GetInstance().ClientVersionByOperatorId(op.Id));
        }

        [Fact]
        public void GroupGetsItsInstallerPackageAndFiles()
        {
            string token = TestHost.SuperAdminToken();
            byte[] installer = RandomBytes(2000);
            string update = UploadUpdate(token, "Setup_7.0.1.exe", installer);
            var (group, _, _) = GroupWithOperator();
            Send(HttpMethod.Put, "api/clientversion/makeItGeneral/" + update, token);

            // Package and file routes are called without a token. The file name carries the host
            // and the group id.
            HttpResponseMessage package = Send(HttpMethod.Get, "api/getClientPackage/" + group.Id, null);
            Assert.Equal(File.ReadAllBytes(ConfigurationManager.AppSettings["clientPackagePath"]), Bytes(package));
            Assert.Equal($"ValraNix_HTTP_127.0.0.1_console_{group.Id}.exe", package.Content.Headers.ContentDisposition.FileName);

            HttpResponseMessage proxy = Send(HttpMethod.Get, "api/availablefiles/getfile/proxy/" + group.Id, null);
            Assert.Equal(installer, Bytes(proxy));
            Assert.Equal("Setup_7.0.1.exe", proxy.Content.Headers.ContentDisposition.FileName);

            // The profile installer: the installer followed by the group's profile.
            byte[] profile = Bytes(Send(HttpMethod.Get, "api/availablefiles/getfile/profile/" + group.Id, null));
            Assert.Equal(installer, profile.Take(installer.Length));
            Assert.Contains("<groupId>" + group.Id + "</groupId>", Encoding.UTF8.GetString(profile, installer.Length, profile.Length - installer.Length));

            string unknown = ObjectId.GenerateNewId().ToString();
            // A group id that does not exist answers 400 on all three routes.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/getClientPackage/" + unknown, null).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/availablefiles/getfile/proxy/" + unknown, null).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/availablefiles/getfile/profile/" + unknown, null).StatusCode);
        }

        [Fact]
        public void ServerUpdateInfoComparesTheReleaseFileWithTheProgramVersion()
        {
            TestHost.Start();
            JToken info = Json(Send(HttpMethod.Get, "api/updateserver", null));
            Assert.Equal("1.0.0.0", (string)info["version"]);
            Assert.Equal("release", (string)info["releasetype"]);
            Assert.False((bool)info["needsupdate"]);
        }

        [Fact]
        public void OperatorLayoutImageReadsBackTheSameBytes()
        {
            TestHost.Start();
            var (_, op, token) = GroupWithOperator();
            var (_, other, otherToken) = GroupWithOperator();
            byte[] image = RandomBytes(1500);
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(image), "file", "layout.png");

            // Before any upload, reading the image answers 409.
            Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Get, "api/aspect/" + op.Id, token).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/aspect/" + op.Id, token, form).StatusCode);
            Assert.Equal(image, Bytes(Send(HttpMethod.Get, "api/aspect/" + op.Id, token)));
            // a second upload replaces the image
            byte[] second = RandomBytes(900);
            var replacement = new MultipartFormDataContent { { new ByteArrayContent(second), "file", "layout.png" } };
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/aspect/" + op.Id, token, replacement).StatusCode);
            Assert.Equal(second, Bytes(Send(HttpMethod.Get, "api/aspect/" + op.Id, token)));

            // Another operator's token cannot replace this image (401) or read it (403).
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "api/aspect/" + op.Id, otherToken, form).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "api/aspect/" + op.Id, otherToken).StatusCode);
        }
    }
}
