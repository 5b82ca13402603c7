using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    public class BrandingTests
    {
        [Fact]
        public void LogoRoutesAnswerLicenceNotEnabledAndWebLogoIsTheDefault()
        {
            string token = TestHost.SuperAdminToken();
            var upload = TestHost.Request(HttpMethod.Post, "api/branding/ce0", token);
            upload.Content = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "logo.png" } };

            // All three logo routes, with a super-admin token, answer 400 "License not enabled".
            foreach (var request in new[] { TestHost.Request(HttpMethod.Get, "api/branding/ce0", token), upload, TestHost.Request(HttpMethod.Delete, "api/brandig/reset", token) })
            {
                var response = TestHost.Client.Send(request);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("License not enabled", response.Content.ReadAsStringAsync().Result);
            }

            // The web logo needs no token and serves the default file for the ce1 id.
            var logo = TestHost.Client.GetAsync("api/branding/web/ce1").Result;
            Assert.Equal("image/png", logo.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "wwwroot/Content/Images/acoco_logo_ce1.png")), logo.Content.ReadAsByteArrayAsync().Result);
            // An id with no logo file gives 404.
            Assert.Equal(HttpStatusCode.NotFound, TestHost.Client.GetAsync("api/branding/web/ce9").Result.StatusCode);
        }
    }
}
