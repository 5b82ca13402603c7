using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using valranix.Entities;
using ValraNix.API.Entities;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    // Saving SSO settings asks the Selvedex web side to restart (stand-in on 18080, started by tests/run.sh) and waits 5 s.
    // Each test uses a tenant of its own: the routes work on the caller's tenant.
    public class SsoTests
    {
        /// <summary>
        /// A single certificate per run; metadata and settings both embed it, so the stored value
        /// can be compared exactly.
        /// </summary>
        private static readonly string Certificate = MakeCertificate();

        /// <summary>
        /// Self-signed RSA 2048 certificate, valid from a day back to 30 days ahead so a small
        /// clock difference cannot make it not yet valid. Returns the DER bytes as base64, the form
        /// both CertificateX509 and the metadata element carry.
        /// </summary>
        private static string MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=idp.example.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            return Convert.ToBase64String(certificate.RawData);
        }

        /// <summary>
        /// A new ObjectId as TenantId gives every call an empty tenant of its own.
        /// </summary>
        private static string TenantToken()
        {
            TestHost.Start();
            return TokenService.GenerateToken(new Token { LoginId = "sso@example.test", UserName = "sso@example.test", TenantId = MongoDB.Bson.ObjectId.GenerateNewId().ToString() });
        }

        private static HttpResponseMessage Send(HttpMethod method, string path, string token, JObject body = null)
        {
            var request = TestHost.Request(method, path, token);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }
            return TestHost.Client.Send(request);
        }

        /// <summary>
        /// A complete settings body; tests vary only name or certificate so that one rule at a time
        /// can fail.
        /// </summary>
        private static JObject Settings(string name, string certificate) => new JObject
        {
            ["Name"] = name, ["TypeConfiguration"] = "OTHER", ["Type"] = "SAML", ["Enabled"] = true,
            ["IDPHost"] = "https://idp.example.test/sso", ["IDPEntityID"] = "https://idp.example.test/saml",
            ["IDPEndPoint"] = "https://idp.example.test/sso", ["CertificateX509"] = certificate,
            ["SPEntityID"] = "https://valranix.example.test/sp", ["SPMetadaURL"] = "https://valranix.example.test/sp/metadata",
            ["SPAssertionConsumerURL"] = "https://valranix.example.test/sp/acs", ["SPSingleLogoutURL"] = "https://valranix.example.test/sp/slo"
        };

        /// <summary>
        /// With withCertificate false the whole KeyDescriptor is dropped and the rest of the IdP
        /// descriptor stays, so only the certificate check can refuse it.
        /// </summary>
        private static string Metadata(bool withCertificate) =>
            "<md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" entityID=\"https://idp.example.test/saml\">" +
            "<md:IDPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\">" +
            (withCertificate ? "<md:KeyDescriptor use=\"signing\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>" + Certificate + "</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>" : "") +
            "<md:SingleLogoutService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect\" Location=\"https://idp.example.test/slo\"/>" +
            "<md:SingleSignOnService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST\" Location=\"https://idp.example.test/sso\"/>" +
            "</md:IDPSSODescriptor></md:EntityDescriptor>";

        /// <summary>
        /// The form field names are the ones the import route reads; "group_1" with "g1" is what
        /// ends up in the stored Groups.
        /// </summary>
        private static HttpResponseMessage Import(string token, string metadata)
        {
            var request = TestHost.Request(HttpMethod.Post, "api/sso/import/new", token);
            request.Content = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.UTF8.GetBytes(metadata)), "file", "idp.xml" },
                { new StringContent("Corp"), "name" }, { new StringContent("https://valranix.example.test/sp"), "spentity" },
                { new StringContent("https://valranix.example.test/sp/metadata"), "spmetadataurl" },
                { new StringContent("https://valranix.example.test/sp/acs"), "spassertionurl" },
                { new StringContent("https://valranix.example.test/sp/slo"), "spsingleLogout" },
                { new StringContent("SAML"), "id" }, { new StringContent("true"), "enabled" }, { new StringContent("g1"), "group_1" }
            };
            return TestHost.Client.Send(request);
        }

        [Fact]
        public void SettingsAreCreatedListedUpdatedAndDeleted()
        {
            string token = TenantToken();
            // Counts the requests already received so the one this save makes is found by index,
            // whatever earlier tests sent.
            int restarts = JArray.Parse(TestHost.Client.GetStringAsync("http://127.0.0.1:18080/received").Result).Count;

            var created = JObject.Parse(Send(HttpMethod.Post, "api/sso", token, Settings("Corp", Certificate)).Content.ReadAsStringAsync().Result);
            string id = (string)created["Id"];
            // Index restarts is the first request recorded after this save.
            var restart = (JObject)JArray.Parse(TestHost.Client.GetStringAsync("http://127.0.0.1:18080/received").Result)[restarts];
            Assert.Equal("/G", (string)restart["path"]);
            Assert.Equal("to_restart", (string)restart["body"]);
            Assert.Equal(id, (string)JObject.Parse(Send(HttpMethod.Get, "api/sso", token).Content.ReadAsStringAsync().Result)["Id"]);
            var changed = Settings("Renamed", Certificate);
            changed["Id"] = id;
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/sso/" + id, token, changed).StatusCode);
            Assert.Equal("Renamed", (string)JObject.Parse(Send(HttpMethod.Get, "api/sso/" + id, token).Content.ReadAsStringAsync().Result)["Name"]);
            // A user of another tenant neither reads nor deletes it.
            string otherTenant = TenantToken();
            // A miss from another tenant answers 204 on read but 404 on delete.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "api/sso/" + id, otherTenant).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/sso/" + id, otherTenant).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/sso/" + id, token).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "api/sso/" + id, token).StatusCode);
        }

        [Fact]
        public void ImportedIdpMetadataIsStoredAndSpMetadataExported()
        {
            string token = TenantToken();

            Assert.Equal(HttpStatusCode.OK, Import(token, Metadata(true)).StatusCode);

            // The import answer gives no id, so the stored document is found by name and SP
            // entity; the newest LastModified is taken because imports from other tenants share
            // those values.
            SSO stored = TestHost.Db.SSOObject.Find(s => s.Name == "Corp" && s.SPEntityID == "https://valranix.example.test/sp").SortByDescending(s => s.LastModified).First();
            Assert.True(stored.Enabled);
            Assert.Equal("https://idp.example.test/saml", stored.IDPEntityID);
            Assert.Equal("https://idp.example.test/sso", stored.IDPEndPoint);
            Assert.Equal("https://idp.example.test/slo", stored.IDPLogoutEndPoint);
            Assert.Equal(Certificate, stored.CertificateX509);
            // "g1" comes from the form field "group_1".
            Assert.Equal(new[] { "g1" }, stored.Groups);

            var export = Send(HttpMethod.Get, "api/sso/export", token);
            // The file name is built from the settings name "Corp".
            Assert.Equal("SSOConfiguration-Corp.xml", export.Content.Headers.ContentDisposition.FileName);
            var xml = new XmlDocument();
            xml.LoadXml(export.Content.ReadAsStringAsync().Result);
            var ns = new XmlNamespaceManager(xml.NameTable);
            // XPath needs the md prefix registered before SelectSingleNode can match.
            ns.AddNamespace("md", "urn:oasis:names:tc:SAML:2.0:metadata");
            Assert.Equal("https://valranix.example.test/sp", xml.DocumentElement.GetAttribute("entityID"));
            Assert.Equal("https://valranix.example.test/sp/acs", ((XmlElement)xml.SelectSingleNode("//md:SPSSODescriptor/md:AssertionConsumerService", ns)).GetAttribute("Location"));
            Assert.Equal("https://valranix.example.test/sp/slo", ((XmlElement)xml.SelectSingleNode("//md:SPSSODescriptor/md:SingleLogoutService", ns)).GetAttribute("Location"));
        }

        [Fact]
        public void MetadataWithoutCertificateOrIdentityProviderIsRefused()
        {
            string token = TenantToken();

            var noCertificate = Import(token, Metadata(false));
            Assert.Equal(HttpStatusCode.BadRequest, noCertificate.StatusCode);
            // The leading space is part of the message; the comparison is exact.
            Assert.Equal(" Metada not contains IDP certificate.", noCertificate.Content.ReadAsStringAsync().Result);
            // No IDPSSODescriptor at all.
            var noIdp = Import(token, "<md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" entityID=\"x\"/>");
            Assert.Equal(" Error on parser metadata confgiration.", noIdp.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SettingsWithDuplicateNameBadCertificateOrMissingFieldsAreRefused()
        {
            string token = TenantToken();
            // Inserted straight into the database under the token's tenant, so the name clash is
            // within one tenant and is the only rule the first post breaks.
            TestHost.Db.SSOObject.InsertOne(new SSO { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), Name = "Taken", TenantId = ValraNix.API.Services.security.TokenService.LoadFromToken(token).TenantId });

            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/sso", token, Settings("Taken", Certificate)).StatusCode);
            // Base64 that does not parse as a certificate.
            Assert.Equal("Certificate not valid", Send(HttpMethod.Post, "api/sso", token, Settings("New", "bm90LWEtY2VydA==")).Content.ReadAsStringAsync().Result);
            // Only a name, so the other required fields are missing.
            Assert.Equal("Fields not valid!", Send(HttpMethod.Post, "api/sso", token, new JObject { ["Name"] = "New" }).Content.ReadAsStringAsync().Result);
            // None of the refused posts stored anything.
            Assert.Equal(0, TestHost.Db.SSOObject.CountDocuments(s => s.Name == "New"));
        }
    }
}
