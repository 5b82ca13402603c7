using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using valranix.Services.security;
using ValraNix.API.Entities;
using Xunit;
using static ValraNix.API.Tests.Directory.DirectoryApi;

namespace ValraNix.API.Tests.Directory
{
    /// <summary>
    /// Each source is named with a fresh Guid, so repeated runs and other tests never hit a name
    /// already stored.
    /// </summary>
    public class DirectorySourceTests
    {
        [Fact]
        public void LdapSourceRoundTripAgainstSlapd()
        {
            JObject source = LdapSource("People " + Guid.NewGuid().ToString("N"), "admin");
            // Validation binds with the plain password before anything is stored, and its whole
            // body is the literal "success".
            Assert.Equal((HttpStatusCode.OK, "success"), Send(HttpMethod.Post, "api/directorySource/validate", source));

            var created = Send(HttpMethod.Post, "api/directorySource/", source);
            Assert.Equal(HttpStatusCode.OK, created.Status);
            JObject view = JObject.Parse(created.Body);
            // The created view carries the password encrypted rather than as sent; decrypting it
            // back to "admin" shows it is the same secret.
            string id = (string)view["Id"], stored = (string)view["Password"];
            Assert.Equal("admin", EncryptProxy.Decrypt(stored));
            JObject got = JObject.Parse(Send(HttpMethod.Get, "api/directorySource/" + id).Body);
            Assert.Equal("ldap://127.0.0.1:3389/" + People, (string)got["ConnectionString"]);
            Assert.Contains(id, Send(HttpMethod.Get, "api/directorySource/local/0/100").Body);
            Assert.Contains(id, Send(HttpMethod.Get, "api/directorySource/type/LDAP").Body);

            // The admin sends back the stored (encrypted) password with the source's id.
            source["id"] = id;
            source["password"] = stored;
            // Sample data is read from the query string, not the body, so every value is escaped
            // and the filter's "=" is written as %3D. The password here is the stored ciphertext,
            // and it is still accepted for the bind.
            string query = "?Id=" + id + "&DirectorySourceType=LDAP&Username=" + Uri.EscapeDataString(AdminDn) + "&Password=" + Uri.EscapeDataString(stored)
                + "&ldapserver=127.0.0.1&ldapport=3389&ldapbasedn=" + Uri.EscapeDataString(People) + "&SearchFilter=(uid%3Da*)";
            var sample = Send(HttpMethod.Post, "api/directorySource/getsampledata/" + query);
            // Under People exactly one entry matches uid=a*, and its department is Reception.
            Assert.Equal("Reception", (string)JArray.Parse(sample.Body).Single()["departmentNumber"]);
            string mapped = Send(HttpMethod.Post, "api/directorySource/getsampledatamappedfields/", source).Body;
            // The mapped preview uses the source's own filter and counts 4 entries. The prefix and
            // the comma layout are compared exactly, so a change of format fails here.
            Assert.StartsWith("Template Data Count (Only For Preceding LDAP) 4<br>", mapped);
            Assert.Contains("Bruno,  Martin,  Sales Manager,  bruno.martin@valranix.test, Sales,", mapped);

            source["name"] = source["name"] + " renamed";
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/directorySource/" + id, source).Status);
            // An update that carries the ciphertext back leaves the stored value unchanged rather
            // than encrypting it a second time.
            Assert.Equal(stored, TestHost.Db.DirectorySource.Find(d => d.Id == id).Single().Password);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/directorySource/" + id).Status);
            // A source that no longer exists is answered 204 NoContent, not 404.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "api/directorySource/" + id).Status);
        }

        [Fact]
        public void SourceInUseIsNotDeletedAndItsGroupsResync()
        {
            JObject ds = JObject.Parse(Send(HttpMethod.Post, "api/directorySource/", new { name = "CSV " + Guid.NewGuid(), directorySourceType = "CSV" }).Body);
            string id = (string)ds["Id"];
            // A group of the source's tenant that lists the id in ListDirectorySourceId puts the
            // source in use. The group starts at "done" so that the switch to "pending" can be
            // seen.
            var group = new Group { Id = ObjectId.GenerateNewId().ToString(), Name = "Desk", TenantId = (string)ds["TenantId"], SyncStatus = "done", ListDirectorySourceId = new() { id } };
            TestHost.Db.Groups.InsertOne(group);

            // A source a group still refers to is refused deletion with 409.
            Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Delete, "api/directorySource/" + id).Status);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/directorySource/" + id, new { name = ds["Name"] + "2", directorySourceType = "CSV" }).Status);
            Assert.Equal("pending", TestHost.Db.Groups.Find(g => g.Id == group.Id).Single().SyncStatus);

            // The group is removed so that the deletes below exercise tenancy, not the in-use
            // check.
            TestHost.Db.Groups.DeleteOne(g => g.Id == group.Id);
            // a caller of another tenant neither reads nor deletes it
            string other = new TenantCaller().Token;
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "api/directorySource/" + id, token: other).Status);
            // Another tenant's delete gets the same 409 as an in-use source, and the owner's
            // delete below still succeeds.
            Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Delete, "api/directorySource/" + id, token: other).Status);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/directorySource/" + id).Status);
            // A repeated delete of a removed source also answers Conflict, not NotFound.
            Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Delete, "api/directorySource/" + id).Status);
        }

        [Fact]
        public void BadBindIsRefused()
        {
            var refused = Send(HttpMethod.Post, "api/directorySource/validate", LdapSource("Wrong", "not-admin"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
            // The refusal names the server and the bind DN, and comes as 400.
            Assert.Contains("Cannot bind to ldap://127.0.0.1:3389 as " + AdminDn, refused.Body);
        }

        [Fact]
        public void MySqlSourceIsCheckedAgainstMariaDb()
        {
            string name = "HR " + Guid.NewGuid().ToString("N");
            object Source(string n, string password) => new { name = n, directorySourceType = "MYSQL", connectionString = MySqlDirectory, username = "valranix", password, searchFilter = "people", fieldMapping = "Department=department;;" + name };

            // The credentials are checked against the database when the source is added, and the
            // server's "Access denied" text is passed back.
            var wrong = Send(HttpMethod.Post, "api/directorySource/", Source(name, "nope"));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.Status);
            Assert.Contains("Access denied", wrong.Body);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/directorySource/", Source(name, "valranix")).Status);
            // Only one MYSQL source may exist. A second one under another name is refused, and the
            // message is compared word for word, double space included.
            Assert.Equal((HttpStatusCode.BadRequest, "Data Source type  MYSQL is already exist."), Send(HttpMethod.Post, "api/directorySource/", Source(name + "b", "valranix")));
        }

        [Fact]
        public void MultiDirectoryFlagIsOffBehindTheRefusingLicence()
        {
            // The licence in use refuses multi-directory, so the flag reads "false".
            Assert.Equal((HttpStatusCode.OK, "false"), Send(HttpMethod.Get, "api/directorySource/multidir/isenable"));
        }
    }
}
