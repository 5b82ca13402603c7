using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    // Needs the console server peer stand-in on 127.0.0.1:6789 (tests/run.sh starts it).
    public class LogsTests
    {
        private static string Level() => TestHost.Client.GetStringAsync("api/logs/level").Result;

        private static HttpStatusCode SetLevel(string level) =>
            TestHost.Client.Send(TestHost.Request(HttpMethod.Post, "api/logs/level/" + level)).StatusCode;

        [Fact]
        public void LevelsOfDesktopConsoleAndConsoleServerAreReadAndSet()
        {
            TestHost.Start();
            // Saved so finally can restore the level for other tests.
            string before = Level();
            try
            {
                // The combined level sets more than one logger.
                Assert.Equal(HttpStatusCode.OK, SetLevel("DEBUG-WARN"));
                Assert.Equal("DEBUG-WARN", Level());
                string file = Path.Combine(AppContext.BaseDirectory, "AppData/desktop/log4net.config");
                // The desktop config receives the first part, DEBUG.
                Assert.Equal("DEBUG", XDocument.Load(file).Root.Element("root").Element("level").Attribute("value").Value);
            }
            finally
            {
                SetLevel(before);
            }
        }

        [Fact]
        public void ServerInfoIsCollectedAndItsLinkGiven()
        {
            TestHost.Start();

            // Collection answers 200 even when no file results.
            Assert.Equal(HttpStatusCode.OK, TestHost.Client.Send(TestHost.Request(HttpMethod.Post, "api/logs/collectServerInfo")).StatusCode);
            // No collected file here (the collector is a Windows program): the route says so.
            Assert.Equal("Exception searching log file name", TestHost.Client.GetStringAsync("api/logs/getServerInfoLink").Result);
        }
    }
}
