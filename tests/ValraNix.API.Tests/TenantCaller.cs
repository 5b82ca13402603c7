using System;
using System.Net.Http;
using System.Text;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests
{
    // Calls the program's routes as a user of a tenant of its own (token of operator Ana), with JSON bodies.
    public class TenantCaller
    {
        /// <summary>
        /// Each instance has fresh ObjectIds, so each caller works in a tenant that no other test
        /// uses.
        /// </summary>
        public readonly string Tenant = NewId(), Ana = NewId(), Token;

        // Call ids of this caller start here (call ids are matched across tenants).
        public readonly int Base = new Random().Next(1000, 100000) * 100;

        public TenantCaller()
        {
            TestHost.Start();
            Token = TokenService.GenerateToken(new Token { LoginId = Ana, UserName = "ana@example.com", TenantId = Tenant });
        }

        public static string NewId() => ObjectId.GenerateNewId().ToString();

        public JToken Post(string path, object body) => Send(HttpMethod.Post, path, body);

        public JToken Get(string path) => Send(HttpMethod.Get, path, null);

        public JToken Send(HttpMethod method, string path, object body)
        {
            string text = Call(method, path, body, out int status);
            // Any status other than 200 fails the test, with the path, the status and the body in
            // the message.
            Assert.True(status == 200, path + " answered " + status + " " + text);
            // An empty body gives null, and a body starting with [ or { is parsed as JSON.
            // Anything else comes back as a plain string value.
            return text.Length == 0 ? null : text.StartsWith("[") || text.StartsWith("{") ? JToken.Parse(text) : text;
        }

        /// <summary>
        /// Unlike Send, this does not check the status, for tests that expect an error code.
        /// </summary>
        public string Call(HttpMethod method, string path, object body, out int status)
        {
            var request = TestHost.Request(method, path, Token);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            var response = TestHost.Client.Send(request);
            status = (int)response.StatusCode;
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
