using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    public class CertificateTests
    {
        /// <summary>
        /// Generation is sent without a token.
        /// </summary>
        private static HttpResponseMessage Generate(string commonName, string alternativeName)
        {
            // Start runs before Request so the host exists.
            TestHost.Start();
            var request = TestHost.Request(HttpMethod.Post, "api/acoweb/generateCertificate");
            request.Content = new StringContent(new JObject
            {
                ["CommonName"] = commonName, ["Country"] = "ES", ["State"] = "Madrid", ["City"] = "Madrid",
                ["Organization"] = "Example", ["OrganizationUnit"] = "IT", ["Email"] = "admin@example.test",
                ["AlternativeNames"] = new JArray(alternativeName)
            }.ToString(), Encoding.UTF8, "application/json");
            return TestHost.Client.Send(request);
        }

        private static HttpResponseMessage Upload(string route, string fileName, byte[] content)
        {
            var request = TestHost.Request(HttpMethod.Post, "api/acoweb/" + route, TestHost.SuperAdminToken());
            request.Content = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
            return TestHost.Client.Send(request);
        }

        [Fact]
        public void GeneratedSelfSignedCertificateIsReturnedAndViewed()
        {
            // The alternative name is an IP address.
            var response = Generate("valranix.example.test", "127.0.0.1");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("myCertificate.pfx", response.Content.Headers.ContentDisposition.FileName);
            var pfx = X509CertificateLoader.LoadPkcs12(response.Content.ReadAsByteArrayAsync().Result, null);
            Assert.True(pfx.HasPrivateKey);
            // Subject equal to issuer shows the certificate is self-signed.
            Assert.Equal(pfx.Subject, pfx.Issuer);
            Assert.Contains("CN=valranix.example.test", pfx.Subject);
            var view = JObject.Parse(TestHost.Client.GetStringAsync("api/acoweb/viewCertificate").Result);
            Assert.Equal(pfx.Thumbprint, (string)view["Thumbprint"]);
            // The view lists the common name first, then the alternative names.
            Assert.Equal(new[] { "valranix.example.test", "127.0.0.1" }, view["AlternativeNames"].ToObject<string[]>());
            Assert.Equal(HttpStatusCode.ServiceUnavailable, TestHost.Client.GetAsync("api/acoweb/getCertificate").Result.StatusCode);
        }

        /// <summary>
        /// Angle brackets, a URL and a semicolon must each be refused.
        /// </summary>
        [Theory]
        [InlineData("bad<name>", "console.example.test")]
        [InlineData("valranix.example.test", "http://console.example.test")]
        [InlineData("valranix.example.test", "a;b")]
        public void FieldsWithSpecialCharactersOrAddressesAreRefused(string commonName, string alternativeName)
        {
            Assert.Equal(HttpStatusCode.BadRequest, Generate(commonName, alternativeName).StatusCode);
        }

        [Fact]
        public void UploadedCertificateKeyAndCaRootMakeTheServerCertificate()
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the CA as a certificate authority, so it can sign the leaf below.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=srv.example.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), new byte[] { 1, 2, 3 });
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive closes. The writer is
            // disposed first, which flushes the entry before the archive writes its directory.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("ca.crt").Open()))
                writer.Write(ca.ExportCertificatePem());

            // Uploads go in order: certificate, then its private key, then the CA root.
            Assert.Equal("Upload Certificate success", Upload("uploadCertificate", "srv.pfx", leaf.Export(X509ContentType.Pfx)).Content.ReadAsStringAsync().Result);
            Assert.Equal("Upload Private Key success", Upload("uploadPrivateKey", "srv.key", Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem())).Content.ReadAsStringAsync().Result);
            Assert.Equal("Upload CA Root success", Upload("uploadCARoot", "ca.zip", zip.ToArray()).Content.ReadAsStringAsync().Result);

            // The CA's key does not match the uploaded certificate, so it is refused.
            var other = Upload("uploadPrivateKey", "other.key", Encoding.ASCII.GetBytes(caKey.ExportPkcs8PrivateKeyPem()));
            Assert.Equal("Cannot upload private key", other.Content.ReadAsStringAsync().Result);
            // A bare DER file is refused even though the same certificate was accepted as a pfx.
            Assert.Equal(HttpStatusCode.BadRequest, Upload("uploadCertificate", "srv.crt", leaf.RawData).StatusCode);
            // The view still shows the first upload, with its key and CA.
            var view = JObject.Parse(TestHost.Client.GetStringAsync("api/acoweb/viewCertificate").Result);
            Assert.Equal("srv.example.test", (string)view["CommonName"]);
            Assert.True((bool)view["HasPrivateKey"]);
            Assert.Equal(new[] { "CN=Test CA" }, view["CACertificates"].ToObject<string[]>());
        }
    }
}
