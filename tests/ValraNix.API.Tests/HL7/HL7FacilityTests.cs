using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using Xunit;

namespace ValraNix.API.Tests.HL7
{
    /// <summary>
    /// Every request uses the super admin token.
    /// </summary>
    public class HL7FacilityTests
    {
        private static HttpResponseMessage Send(HttpMethod method, string path, object body = null, HttpContent content = null)
        {
            var request = TestHost.Request(method, path, TestHost.SuperAdminToken());
            // after a 404 the program's index.html fallback runs the pipeline again on the answered request,
            // and the connection is not fit for another one
            request.Headers.ConnectionClose = true;
            // A string body is sent as it stands, so "\"ward round\"" posts a JSON string literal.
            // Other objects go through JObject, and explicit content such as a multipart form
            // overrides both.
            request.Content = content ?? (body == null ? null : new StringContent(body is string s ? s : JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
            return TestHost.Client.Send(request);
        }

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        private static string AddFacility(string name, string hostCode)
        {
            var response = Send(HttpMethod.Post, "api/hl7/facility", new { Name = name, Hospital = "General", HostCode = hostCode });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(Body(response))["Id"].ToString();
        }

        private static HttpResponseMessage Import(string id, string csv)
        {
            // The part has to be named "file"; a part under any other name counts as no file.
            var form = new MultipartFormDataContent { { new StringContent(csv), "file", "rooms.csv" } };
            return Send(HttpMethod.Post, "api/hl7/facility/import/" + id, content: form);
        }

        [Fact]
        public void FacilitiesAreAddedListedSearchedUpdatedAndDeleted()
        {
            string id = AddFacility("Ward Round", "WR1");

            Assert.Contains(JArray.Parse(Body(Send(HttpMethod.Get, "api/hl7/facilities"))), f => (string)f["Id"] == id);
            // The paged listing wraps the facilities in "Items", while api/hl7/facilities returns
            // a plain array.
            Assert.Contains(JObject.Parse(Body(Send(HttpMethod.Get, "api/hl7/facility/0/100")))["Items"], f => (string)f["Id"] == id);
            // The name search ignores case, so "ward round" finds "Ward Round". The unpaged search
            // also matches the host code.
            Assert.Single(JObject.Parse(Body(Send(HttpMethod.Post, "api/hl7/facility/search/0/10", "\"ward round\"")))["Items"]);
            Assert.Single(JArray.Parse(Body(Send(HttpMethod.Post, "api/hl7/facility/search/", "\"WR1\""))));
            Assert.Equal("WR1", (string)JObject.Parse(Body(Send(HttpMethod.Get, "api/hl7/facility/" + id)))["HostCode"]);

            // renamed without rooms in the body
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/hl7/facility/" + id, new { Id = id, Name = "Ward Renamed", Hospital = "North", HostCode = "WR1" }).StatusCode);
            Assert.Equal("Ward Renamed", TestHost.Db.HL7Facility.Find(f => f.Id == id).Single().Name);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/hl7/facility/" + id).StatusCode);
            // Deleting a facility that is already gone answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/hl7/facility/" + id).StatusCode);
        }

        [Fact]
        public void ADuplicateNameIsRefusedOnAddAndRename()
        {
            AddFacility("Ward Same", "WS1");
            string other = AddFacility("Ward Other", "WS2");

            var add = Send(HttpMethod.Post, "api/hl7/facility", new { Name = "Ward Same", Hospital = "East", HostCode = "WS3" });
            var rename = Send(HttpMethod.Put, "api/hl7/facility/" + other, new { Id = other, Name = "Ward Same", Hospital = "General", HostCode = "WS2" });

            Assert.Equal(HttpStatusCode.BadRequest, add.StatusCode);
            Assert.Equal("A facility with the same name already exists", Body(add));
            Assert.Equal(HttpStatusCode.BadRequest, rename.StatusCode);
            // The rename was refused as well, so only the first facility carries the name.
            Assert.Equal(1, TestHost.Db.HL7Facility.CountDocuments(f => f.Name == "Ward Same"));
        }

        [Fact]
        public void AFacilityUsedByAGroupIsKeptAndItsChangeMarksTheGroupForSync()
        {
            string id = AddFacility("Ward Grouped", "WG1");
            var group = new Group { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), Name = "HL7 group", HL7Facilities = new List<string> { id }, SyncStatus = "done" };
            TestHost.Db.Groups.InsertOne(group);

            // A facility that a group lists in HL7Facilities is refused deletion with 409.
            Assert.Equal(HttpStatusCode.Conflict, Send(HttpMethod.Delete, "api/hl7/facility/" + id).StatusCode);
            Send(HttpMethod.Put, "api/hl7/facility/" + id, new { Id = id, Name = "Ward Grouped", Hospital = "South", HostCode = "WG1" });

            // Updating a facility marks the groups that use it "pending".
            Assert.Equal("pending", TestHost.Db.Groups.Find(g => g.Id == group.Id).Single().SyncStatus);
            Assert.Equal(1, TestHost.Db.HL7Facility.CountDocuments(f => f.Id == id));
        }

        [Fact]
        public void RoomsComeFromTheTemplateShapedCsv()
        {
            string id = AddFacility("Ward Rooms", "WM1");
            // The template holds the header and a row for room 101, ending in a newline. Appending
            // one row therefore gives rooms 101 and 102.
            string template = Body(Send(HttpMethod.Get, "api/hl7/facility/template"));

            Assert.Equal(HttpStatusCode.OK, Import(id, template + "2,5551002,102\n").StatusCode);
            // an import without a file keeps the rooms
            var noFile = Send(HttpMethod.Post, "api/hl7/facility/import/" + id, content: new MultipartFormDataContent { { new StringContent("x"), "note" } });
            Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);

            List<HL7Room> rooms = TestHost.Db.HL7Facility.Find(f => f.Id == id).Single().Rooms;
            Assert.Equal(new[] { "101", "102" }, rooms.Select(r => r.RoomNumber));
            // Each room takes the facility's Name, not its HostCode, as FacilityCode, and the
            // facility's Hospital.
            Assert.All(rooms, r => Assert.Equal(("Ward Rooms", "General"), (r.FacilityCode, r.Hospital)));
        }

        [Fact]
        public void ACsvWithABadOrDuplicatedRowOrForNoFacilityIsRefused()
        {
            string id = AddFacility("Ward Bad Csv", "WC1");

            // Rows follow the header Bed,PhoneNumber,RoomNumber; a row with two fields is refused.
            var shortRow = Import(id, "Bed,PhoneNumber,RoomNumber\n1,5551001,101\n2,5551002\n");
            var duplicate = Import(id, "Bed,PhoneNumber,RoomNumber\n1,5551001,101\n1,5551001,101\n");
            var noFacility = Import("000000000000000000000000", "Bed,PhoneNumber,RoomNumber\n1,5551001,101\n");

            Assert.Equal(HttpStatusCode.BadRequest, shortRow.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
            Assert.StartsWith("Duplicated room in list", Body(duplicate));
            Assert.Equal("empty facility", Body(noFacility));
            // A refused import stores nothing, not even the good rows that come before the bad
            // one, so Rooms stays null.
            Assert.Null(TestHost.Db.HL7Facility.Find(f => f.Id == id).Single().Rooms);
        }

        [Fact]
        public void BothCleanCsvRoutesAnswer()
        {
            // The folder and the file name are joined by plain concatenation, so the setting has
            // to end with a separator.
            string folder = System.Configuration.ConfigurationManager.AppSettings["CSVPath"];
            File.WriteAllText(folder + "hl7_Temp.csv", "");

            // Both routes clean the same folder: the first deletes the file (count 1), then the
            // second finds none. Swapping them changes the counts.
            Assert.Equal("delete csv temp file count: 1", Body(Send(HttpMethod.Delete, "api/hl7/cleanCSV")));
            Assert.Equal("delete csv temp file count: 0", Body(Send(HttpMethod.Delete, "api/cleanCSV")));
            Assert.False(File.Exists(folder + "hl7_Temp.csv"));
        }

        [Fact]
        public void TheHL7FlagIsOffWithoutALicence()
        {
            // Without a licence the flag reads "false".
            Assert.Equal("false", Body(Send(HttpMethod.Get, "api/hl7/isEnable")));
        }
    }
}
