using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;

namespace ValraNix.API.Tests.Cucm
{
    // Data and calls shared by the CUCM-area tests. The stand-ins are the ones tests/run.sh starts:
    // stubs/cucm on 18443 (App.config AxlUrlFormat), stubs/selvedexweb on 18080, stubs/applicationkit on 1111,
    // stubs/consolepeer on 6789 and slapd on 3389.
    internal static class CucmSetup
    {
        public const string Live = "127.0.0.1";   // the CUCM stand-in answers here
        public const string Dead = "127.0.0.9";   // nothing answers here
        /// <summary>
        /// Caches the answer of the single POST made by Config, so every test in the run shares one
        /// configuration.
        /// </summary>
        private static JObject config;

        public static string NewId() => ObjectId.GenerateNewId().ToString();

        /// <summary>
        /// The host must be started before the user model is read. The tenant used is the one of
        /// the first user.
        /// </summary>
        public static string TenantId { get { TestHost.Start(); return UserModel.GetInstance().GetAllUsers()[0].TenantId; } }

        public static HttpResponseMessage Call(HttpMethod method, string path, object body = null, string token = null)
        {
            // With no token given, the request is made as the super admin.
            var request = TestHost.Request(method, path, token ?? TestHost.SuperAdminToken());
            request.Headers.ConnectionClose = true;   // no pooled connection outlives a restart of the program by another test
            if (body != null)
            {
                // A string body is sent exactly as given, so it must already be JSON, such as
                // "\"crud-cu\"". Any other object is serialized.
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return TestHost.Client.Send(request);
        }

        /// <summary>
        /// Blocks on the task, because the tests are synchronous.
        /// </summary>
        public static string Text(this HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        public static JToken Json(this HttpResponseMessage response) => JToken.Parse(response.Text());

        // A stand-in's record of what it received (the ApplicationKit stand-in has a self-signed certificate).
        public static JToken Get(string url) => JToken.Parse(new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        }).GetStringAsync(url).Result);

        // The configuration made once through POST api/configurations: primary AXL server down, secondary the stand-in.
        public static JObject Config => config ??= (JObject)Call(HttpMethod.Post, "api/configurations", new
        {
            Name = "main-cucm",
            AxlServer1 = Dead, AxlServer2 = Live, AxlServiceUsername = "axladmin", AxlServicePassword = "axlpass",
            CucmServer1 = Live, CucmApplicationUsername = "jtapiapp", CucmApplicationPassword = "jtapipass"
        }).Json();

        public static string ConfigId => (string)Config["Id"];

        /// <summary>
        /// Writes straight to the database, bypassing the API. The status defaults to "All synced".
        /// </summary>
        public static Group NewGroup(string configurationId, string directorySourceId = null, string status = "All synced")
        {
            var group = new Group
            {
                Id = NewId(), Name = "group-" + NewId(), TenantId = TenantId, ConfigurationId = configurationId,
                SyncStatus = status, DirectorySourceId = directorySourceId
            };
            TestHost.Db.Groups.InsertOne(group);
            return group;
        }

        public static DirectorySource NewSource(DirectorySourceType type, Action<DirectorySource> set = null)
        {
            // set runs before the insert, so the stored document already holds the caller's
            // fields.
            var source = new DirectorySource { Id = NewId(), Name = type + "-" + NewId(), TenantId = TenantId, DirectorySourceType = type };
            set?.Invoke(source);
            TestHost.Db.DirectorySource.InsertOne(source);
            return source;
        }

        /// <summary>
        /// A token whose login is loginId, in the shared tenant. HuntsTests passes an operator's
        /// email here.
        /// </summary>
        public static string TokenFor(string loginId) =>
            TokenService.GenerateToken(new Token { LoginId = loginId, UserName = loginId, TenantId = TenantId });

        // The messages the console server peer stand-in received so far.
        public static List<string> PeerReceived()
        {
            using var client = new TcpClient("127.0.0.1", 6789);
            var stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes("RECEIVED?\n"));
            var buffer = new byte[1 << 16];
            var answer = new StringBuilder();
            int read;
            // Reads until the peer closes the connection. The whole answer must be one JSON array
            // of strings.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            return JsonConvert.DeserializeObject<List<string>>(answer.ToString());
        }
    }
}
