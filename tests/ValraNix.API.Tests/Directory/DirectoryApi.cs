using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValraNix.API.Tests.Directory
{
    // Calls the program's routes as the super admin; the LDAP and MySQL servers are the ones tests/run.sh starts
    // (Debian's slapd on 127.0.0.1:3389 with stubs/ldap/directory.ldif, MariaDB on 127.0.0.1:3307).
    internal static class DirectoryApi
    {
        public const string LdapServer = "127.0.0.1";
        public const string LdapPort = "3389";
        public const string AdminDn = "cn=admin,dc=valranix,dc=test";
        public const string People = "ou=people,dc=valranix,dc=test";
        public const string MySqlDirectory = "server=127.0.0.1;port=3307;database=directory";

        // A new connection for each request: a kept-alive one may belong to a host that another test stopped.
        private static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.Zero })
        {
            // Uses the same host address as TestHost.Client, but with its own connections.
            BaseAddress = TestHost.Client.BaseAddress
        };

        // token: another caller's token (default: the super admin's)
        public static (HttpStatusCode Status, string Body) Send(HttpMethod method, string path, object body = null, string token = null)
        {
            HttpRequestMessage request = TestHost.Request(method, path, token ?? TestHost.SuperAdminToken());
            if (body != null)
            {
                // HttpContent, such as a multipart upload, is sent as is. Anything else is
                // serialized, so a string becomes a JSON string, unlike in CucmSetup.Call.
                request.Content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response = Client.Send(request);
            // Returns the status and body for any status code, without throwing.
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// An LDAP source for the admin account and the people entries. Pairs in fieldMapping are
        /// separated by ";;".
        /// </summary>
        public static JObject LdapSource(string name, string password) => JObject.FromObject(new
        {
            name, directorySourceType = "LDAP", username = AdminDn, password, ldapprotocol = "ldap", ldapserver = LdapServer,
            ldapport = LdapPort, ldapbasedn = People, searchFilter = "(objectClass=inetOrgPerson)",
            fieldMapping = "department=departmentNumber;;firstname=givenName"
        });
    }
}
