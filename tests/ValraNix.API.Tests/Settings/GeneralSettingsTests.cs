using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    public class GeneralSettingsTests
    {
        private static string Put(JObject settings)
        {
            var request = TestHost.Request(HttpMethod.Put, "api/generalconfigs/");
            request.Content = new StringContent(settings.ToString(), Encoding.UTF8, "application/json");
            return TestHost.Client.Send(request).Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void SettingsAreReadAndUpdated()
        {
            TestHost.Start();
            var settings = JObject.Parse(TestHost.Client.GetStringAsync("api/generalconfigs/").Result);
            int days = (int)settings["daysToKeepEvents"];
            // finally restores the original value so other tests see unchanged settings.
            try
            {
                settings["daysToKeepEvents"] = days + 5;
                Assert.Equal("true", Put(settings));
                Assert.Equal(days + 5, (int)JObject.Parse(TestHost.Client.GetStringAsync("api/generalconfigs/").Result)["daysToKeepEvents"]);
                // Sending the same settings again answers "false".
                Assert.Equal("false", Put(settings));
            }
            finally
            {
                settings["daysToKeepEvents"] = days;
                Put(settings);
            }
        }
    }
}
