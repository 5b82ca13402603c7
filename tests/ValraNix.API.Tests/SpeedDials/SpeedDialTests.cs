using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests.SpeedDials
{
    public class SpeedDialTests
    {
        /// <summary>
        /// Defaults to the super admin's token. content wins over body; a string body is sent as is
        /// and must already be JSON text, other objects are serialised.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string path, object body = null, HttpContent content = null, string token = null)
        {
            var request = TestHost.Request(method, path, token ?? TestHost.SuperAdminToken());
            request.Content = content ?? (body == null ? null : new StringContent(body is string s ? s : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
            return TestHost.Client.Send(request);
        }

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        private static object Entry(string name, string number) => new { Name = name, DisplayName = name + " desk", Number = number };

        private static string Add(object speedDial)
        {
            var response = Send(HttpMethod.Post, "api/speedDial/", speedDial);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)JObject.Parse(Body(response))["Id"];
        }

        /// <summary>
        /// Null once the speed dial is deleted.
        /// </summary>
        private static SpeedDial Stored(string id) => TestHost.Db.SpeedDial.Find(s => s.Id == id).SingleOrDefault();

        /// <summary>
        /// Written straight to the database with SyncStatus "done" so a later change to "INSERT"
        /// can be seen.
        /// </summary>
        private static string GroupWith(string speedDialId)
        {
            var group = new Group { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), Name = "Speed dial group", SpeedDials = new List<string> { speedDialId }, SyncStatus = "done" };
            TestHost.Db.Groups.InsertOne(group);
            return group.Id;
        }

        [Fact]
        public void ASpeedDialIsListedSearchedReadByGroupUpdatedAndDeleted()
        {
            string id = Add(new { Name = "Round trip", Description = "wards", SpeedDialDirectoryUsers = new[] { Entry("ER", "5001") } });
            string group = GroupWith(id);
            // Single fails the test unless exactly one operator has this e-mail.
            Operator op = TestHost.Db.Operators.Find(o => o.email == "admin@email.com").Single();
            string operatorToken = TokenService.GenerateToken(new Token { LoginId = op.email, UserName = op.email, TenantId = op.TenantId });

            Assert.Contains(JObject.Parse(Body(Send(HttpMethod.Get, "api/speedDial/0/100")))["Items"], s => (string)s["Id"] == id);
            // "round tr" matches "Round trip": the search is case-insensitive and matches part of
            // the name.
            Assert.Single(JObject.Parse(Body(Send(HttpMethod.Post, "api/speedDial/search/0/10", "\"round tr\"")))["Items"]);
            Add(new { Name = "Ward (east)+1" });
            // Brackets and plus are matched as plain text; the query finds "Ward (east)+1" exactly
            // once.
            Assert.Single(JObject.Parse(Body(Send(HttpMethod.Post, "api/speedDial/search/0/10", "\"ward (east)+1\"")))["Items"]);
            // An entry's Id is the speed dial Id, "_" and the entry's index.
            Assert.Equal(id + "_0", (string)JObject.Parse(Body(Send(HttpMethod.Get, "api/speedDial/" + id)))["SpeedDialDirectoryUsers"][0]["Id"]);
            Assert.Equal(id, (string)JArray.Parse(Body(Send(HttpMethod.Get, "api/speedDial/group/" + group))).Single()["Id"]);
            Assert.Contains(JArray.Parse(Body(Send(HttpMethod.Get, "api/vs2/speedDial/group/" + group, token: operatorToken))), s => (string)s["Id"] == id);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/speedDial/" + id, new { Id = id, Name = "Round trip 2", SpeedDialDirectoryUsers = new[] { Entry("ICU", "5002") } }).StatusCode);
            Assert.Equal(("Round trip 2", "5002"), (Stored(id).Name, Stored(id).SpeedDialDirectoryUsers.Single().Number));

            // A token from TenantCaller gets 400 and the speed dial stays.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Delete, "api/speedDial/" + id, token: new TenantCaller().Token).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/speedDial/" + id).StatusCode);
            Assert.Null(Stored(id));
            // A second delete of the same id is refused.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Delete, "api/speedDial/" + id).StatusCode);
        }

        [Fact]
        public void ADuplicateNameIsRefusedAmongPublicOnesAndAmongAnOwnersPrivateOnes()
        {
            string owner = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            Add(new { Name = "Same name" });
            string other = Add(new { Name = "Other name" });
            // A private speed dial may share a public one's name.
            Add(new { Name = "Same name", IsPrivate = true, Owner = owner });

            Assert.Equal("Unable to create duplicated name", Body(Send(HttpMethod.Post, "api/speedDial/", new { Name = "Same name" })));
            // The list route applies the same duplicate rule.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/speedDial/list/", new { Name = "Same name" }).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/speedDial/", new { Name = "Same name", IsPrivate = true, Owner = owner }).StatusCode);
            // A private speed dial needs an Owner.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/speedDial/", new { Name = "No owner", IsPrivate = true }).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/speedDial/" + other, new { Id = other, Name = "Same name" }).StatusCode);
            // Two "Same name" and one "Other name"; nothing refused was stored.
            Assert.Equal(3, TestHost.Db.SpeedDial.CountDocuments(s => s.Name == "Same name" || s.Name == "Other name"));
        }

        [Fact]
        public void EntriesAreAddedUpdatedRemovedAndAddedAsAList()
        {
            string id = Add(new { Name = "Entries", SpeedDialDirectoryUsers = new[] { Entry("ER", "5001") } });

            Assert.Equal("true", Body(Send(HttpMethod.Put, "api/speedDial/addEntry/" + id, Entry("ICU", "5002"))));
            // Adding the same name and number twice gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/speedDial/addEntry/" + id, Entry("ICU", "5002")).StatusCode);
            Assert.Equal("true", Body(Send(HttpMethod.Put, "api/speedDial/updateEntry/" + id, new { OldName = "ICU", OldNumber = "5002", Name = "ICU", DisplayName = "ICU", Number = "5003" })));
            // An OldName and OldNumber pair that matches no entry gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/speedDial/updateEntry/" + id, new { OldName = "none", OldNumber = "0", Name = "x", Number = "1" }).StatusCode);
            Assert.Equal("true", Body(Send(HttpMethod.Put, "api/speedDial/deleteEntry/" + id, new { Name = "ER", Number = "5001" })));
            Assert.Equal(new[] { "5003" }, Stored(id).SpeedDialDirectoryUsers.Select(e => e.Number));

            // The list replaces the entries: 5003 is gone, and the repeated W1 row is kept once.
            Send(HttpMethod.Post, "api/speedDial/addEntryList/" + id, new { SpeedDialList = new[] { Entry("W1", "7001"), Entry("W2", "7002"), Entry("W1", "7001") } });
            Assert.Equal(new[] { "7001", "7002" }, Stored(id).SpeedDialDirectoryUsers.Select(e => e.Number));
        }

        [Fact]
        public void AnOperatorsPrivateSpeedDialsAreListedChangedByTheOwnerOnlyAndDeleted()
        {
            Operator op = TestHost.Db.Operators.Find(o => o.email == "admin@email.com").Single();
            string owner = op.Id, ownerToken = TokenService.GenerateToken(new Token { LoginId = op.email, UserName = op.email, TenantId = op.TenantId });
            string id = Add(new { Name = "Mine", IsPrivate = true, Owner = owner });
            Add(new { Name = "Everyone's" });

            Assert.Equal(new[] { id }, JArray.Parse(Body(Send(HttpMethod.Get, "api/speedDial/operator/" + owner))).Select(s => (string)s["Id"]));
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/privatespeedDial/" + owner, new { Id = id, Name = "Mine renamed", IsPrivate = true, Owner = owner }, token: ownerToken).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/privatespeedDial/" + owner, new { Id = id, Name = "Mine renamed", IsPrivate = true, Owner = "someone else" }, token: ownerToken).StatusCode);
            // a caller of the tenant who is not the owner, naming the owner in the body
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/privatespeedDial/" + owner, new { Id = id, Name = "Not mine", IsPrivate = true, Owner = owner }).StatusCode);
            Assert.Equal("Mine renamed", Stored(id).Name);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/privatespeedDial/" + id).StatusCode);
            Assert.Empty(JArray.Parse(Body(Send(HttpMethod.Get, "api/speedDial/operator/" + owner))));
        }

        [Fact]
        public void ACsvImportKeepsTheGoodRowsLogsTheBadOnesAndMarksTheGroupsForSync()
        {
            string id = Add(new { Name = "Imported", SpeedDialDirectoryUsers = new[] { Entry("Old", "1000") } });
            string group = GroupWith(id);
            string template = Body(Send(HttpMethod.Get, "api/speedDial/template"));
            // The header is taken from the template so the column order follows the server. The
            // rows: a good one; one with a space before 5002 and no e-mail; BAD with an empty
            // second column; a repeat of the first row.
            string csv = template.Split('\n')[0] + "\nER,Emergency,5001,er@h.org,P1\nICU,Intensive care, 5002,,P1\nBAD,,5009,,P1\nER,Emergency,5001,er@h.org,P1\n";

            var response = Send(HttpMethod.Post, "api/speedDial/import/" + id, content: new MultipartFormDataContent { { new StringContent(csv), "file", "dials.csv" } });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The last two lines report the BAD row and the repeated row.
            string[] log = Body(response).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.EndsWith("ao importar linha = 3", log[^2]);
            Assert.StartsWith("Error adding in line = Nome já cadastrado", log[^1]);
            // The import replaces the old 1000 entry, and " 5002" is stored without its space.
            Assert.Equal(new[] { "5001", "5002" }, Stored(id).SpeedDialDirectoryUsers.Select(e => e.Number));
            // Groups that hold this speed dial are set to "INSERT".
            Assert.Equal("INSERT", TestHost.Db.Groups.Find(g => g.Id == group).Single().SyncStatus);
            // a second import answers its own lines only
            string[] again = Body(Send(HttpMethod.Post, "api/speedDial/import/" + id, content: new MultipartFormDataContent { { new StringContent(csv), "file", "dials.csv" } })).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            // Exactly the two error lines of this import; nothing from the first import carries
            // over.
            Assert.Equal(2, again.Length);
            Assert.EndsWith("ao importar linha = 3", again[0]);
        }
    }
}
