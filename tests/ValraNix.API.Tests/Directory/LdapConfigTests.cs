using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using valranix.Services.security;
using Xunit;
using static ValraNix.API.Tests.Directory.DirectoryApi;

namespace ValraNix.API.Tests.Directory
{
    public class LdapConfigTests
    {
        /// <summary>
        /// This is the api/ldap body for the shared slapd settings of DirectoryApi; only the name
        /// and the password vary.
        /// </summary>
        private static JObject Config(string name, string password) => JObject.FromObject(new
        {
            name, ldapprotocol = "ldap", ldapserver = LdapServer, ldapport = LdapPort, ldapbasedn = People,
            ldapuser = AdminDn, ldappassword = password, ldapfilter = "(&(objectClass=inetOrgPerson)"
        });

        [Fact]
        public void ValidateConnectionBindsToSlapd()
        {
            Assert.Equal((HttpStatusCode.OK, "true"), Send(HttpMethod.Post, "api/ldap/validateconnection", Config("Try", "admin")));
            // A failed bind is answered 404 with the body "400", so both parts are checked.
            Assert.Equal((HttpStatusCode.NotFound, "400"), Send(HttpMethod.Post, "api/ldap/validateconnection", Config("Try", "not-admin")));
        }

        [Fact]
        public void ConfigRoundTripKeepsItsTenantAndEncryptedPassword()
        {
            string name = "Staff " + Guid.NewGuid().ToString("N");
            JObject created = JObject.Parse(Send(HttpMethod.Post, "api/ldap", Config(name, "admin")).Body);
            string id = (string)created["Id"], stored = (string)created["ldappassword"];
            Assert.Equal("admin", EncryptProxy.Decrypt(stored));
            // A second config of the same name is refused with 400.
            Assert.Equal((HttpStatusCode.BadRequest, "Failed to Add LDAP Config"), Send(HttpMethod.Post, "api/ldap", Config(name, "admin")));

            // The admin sends back the stored password; validation and update keep it.
            JObject saved = Config(name + " renamed", stored);
            saved["id"] = id;
            // Given the id, validateconnection accepts the stored ciphertext as the password.
            Assert.Equal((HttpStatusCode.OK, "true"), Send(HttpMethod.Post, "api/ldap/validateconnection", saved));
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/ldap/" + id, saved).Status);
            JToken listed = JArray.Parse(Send(HttpMethod.Get, "api/ldap").Body).SelectToken("[?(@.Id == '" + id + "')]");
            Assert.Equal(name + " renamed", (string)listed["Name"]);
            // After the update the stored ciphertext is unchanged and was not encrypted again.
            Assert.Equal(stored, (string)JObject.Parse(Send(HttpMethod.Get, "api/ldap/" + id).Body)["ldappassword"]);
            // a caller of another tenant neither reads nor deletes it
            string other = new TenantCaller().Token;
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "api/ldap/" + id, token: other).Status);
            // Another tenant's delete answers NotFound, the same as a delete of an id that is
            // already gone.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/ldap/" + id, token: other).Status);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/ldap/" + id).Status);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/ldap/" + id).Status);
        }
    }
}
