using System.Linq;
using System.Net;
using System.Net.Http;
using ValraNix.API.Entities;
using Xunit;
using static ValraNix.API.Tests.Cucm.CucmSetup;

namespace ValraNix.API.Tests.Cucm
{
    public class ProvidersTests
    {
        [Fact]
        public void ProvidersGiveEachGroupItsCucmWithTheFirstAxlServerThatAnswers()
        {
            DirectorySource source = NewSource(DirectorySourceType.CSV);
            // The group links the shared configuration with a CSV source.
            Group group = NewGroup(ConfigId, source.Id);

            var provider = Call(HttpMethod.Get, "api/providers").Json().Single(p => (string)p["GroupId"] == group.Id);
            // AxlServer1 never answers, so AxlUrl has to be AxlServer2.
            Assert.Equal(Live, (string)provider["AxlUrl"]);
            Assert.Equal(Live, (string)provider["JtapiUrl1"]);
            Assert.Equal("jtapiapp", (string)provider["JtapiUserName"]);
            Assert.Equal("CSV", (string)provider["DSTypeId"].Single()["DirectorySourceType"]);
            Assert.Equal(group.Name, (string)Call(HttpMethod.Get, "api/provider/" + group.Id).Json()["Name"]);

            // providersforsync lists one entry per configuration, with its groups inside.
            var forSync = Call(HttpMethod.Get, "api/providersforsync").Json().Single(p => (string)p["Id"] == ConfigId);
            Assert.Contains(forSync["Groups"], g => (string)g["Id"] == group.Id);
            var byGroup = Call(HttpMethod.Get, "api/providersforsync/" + group.Id).Json();
            Assert.Equal(ConfigId, (string)byGroup["Id"]);
            Assert.Equal(group.Id, (string)byGroup["Groups"].Single()["Id"]);

            var config = Call(HttpMethod.Get, "api/config/provider/" + group.Id).Json();
            Assert.Equal(ConfigId, (string)config["Id"]);
            // The configuration found for a group lists that group's directory source.
            Assert.Equal(source.Id, (string)config["listConfigurationDS"].Single()["DirectorySourceId"]);
            // An unknown group id answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Get, "api/provider/" + NewId()).StatusCode);
        }
    }
}
