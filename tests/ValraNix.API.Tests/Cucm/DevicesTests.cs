using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using static ValraNix.API.Tests.Cucm.CucmSetup;

namespace ValraNix.API.Tests.Cucm
{
    public class DevicesTests
    {
        [Fact]
        public void SearchFindsTheDevicesOfAnExtensionOnTheCucm()
        {
            // A live lookup on the configuration's CUCM server. The names must come back in
            // exactly this order.
            var names = Call(HttpMethod.Post, "api/devices/search", new { configurationId = ConfigId, query = "2001" }).Json().Select(d => (string)d["Name"]);
            Assert.Equal(new[] { "SEP0011223344A1", "SEP0011223344A2", "CSFOPERATOR3" }, names);

            var first = Call(HttpMethod.Post, "api/devices/emergency/search", new { configurationId = ConfigId, query = "2001" }).Json()[0];
            Assert.Equal("Reception desk", (string)first["Description"]);
            Assert.Equal("Cisco 8865", (string)first["Model"]);
            Assert.Equal("Internal_PT", (string)first["Partition"]);
            // An extension with no devices answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Call(HttpMethod.Post, "api/devices/search", new { configurationId = ConfigId, query = "9999" }).StatusCode);
            // Another tenant cannot search through this configuration.
            new TenantCaller().Call(HttpMethod.Post, "api/devices/search", new { configurationId = ConfigId, query = "2001" }, out int status);
            Assert.Equal(404, status);
        }

        [Fact]
        public void StoredDevicesAreAddedListedSearchedUpdatedAndRemoved()
        {
            string groupId = NewId();
            var device = Call(HttpMethod.Post, "api/devices", new { Name = "SEPLOBBY01", Description = "lobby", Number = "2100", GroupId = groupId }).Json();
            string id = (string)device["Id"];
            // Names are compared without regard to case, so "seplobby01" clashes with
            // "SEPLOBBY01".
            Assert.Equal("Bad Request - Duplicate Device Name",
                Call(HttpMethod.Post, "api/devices", new { Name = "seplobby01", Number = "2101", GroupId = groupId }).Text());

            Assert.Contains(Call(HttpMethod.Get, "api/devices/0/1000").Json()["Items"], d => (string)d["Id"] == id);
            Assert.Equal(id, (string)Call(HttpMethod.Post, "api/devices/search/0/10", "\"SEPLOBBY\"").Json()["Items"].Single()["Id"]);
            var other = new TenantCaller();
            // Another tenant gets an empty body on read and 404 on update and delete, and the
            // device stays unchanged.
            Assert.Equal("", other.Call(HttpMethod.Get, "api/devices/" + id, null, out int status));
            other.Call(HttpMethod.Put, "api/devices/" + id, new { Id = id, Name = "SEPLOBBY01", Description = "taken", GroupId = groupId }, out status);
            Assert.Equal(404, status);
            other.Call(HttpMethod.Delete, "api/devices/" + id, null, out status);
            Assert.Equal(404, status);
            device["Description"] = "main lobby";
            device["Number"] = "2102";
            // PUT sends back the whole object that POST returned, with two fields edited.
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Put, "api/devices/" + id, device.ToString()).StatusCode);
            Assert.Equal("main lobby", (string)Call(HttpMethod.Get, "api/devices/" + id).Json()["Description"]);
            var second = Call(HttpMethod.Post, "api/devices", new { Name = "SEPLOBBY02", Number = "2102", GroupId = groupId }).Json();
            second["Name"] = "SEPLOBBY01";
            // Renaming onto a name that is already taken is refused the same way as a duplicate
            // create.
            Assert.Equal("Bad Request - Duplicate Device Name", Call(HttpMethod.Put, "api/devices/" + (string)second["Id"], second.ToString()).Text());

            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete, "api/devices/" + id).StatusCode);
            // A second delete of the same id answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Call(HttpMethod.Delete, "api/devices/" + id).StatusCode);
        }
    }
}
