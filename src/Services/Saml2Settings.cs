using System.IO;
using System.Text;
using System.Xml;

namespace ValraNix.API.Services
{
    /// <summary>
    /// The service provider (SP) side of one SAML 2.0 SSO configuration, as <see cref="IdPMetadataParser.injectIntoSettings"/>
    /// fills it, and the SP metadata made from it (api/sso/export).
    /// </summary>
    public class Saml2Settings
    {
        private const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string NameIdFormatUnspecified = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";

        internal string SPEntityId { get; set; }
        internal string SPAssertionConsumerServiceUrl { get; set; }
        internal string SPSingleLogoutServiceUrl { get; set; }

        /// <summary>
        /// The SP metadata document (UTF-8): md:EntityDescriptor entityID = SP entity id, with an md:SPSSODescriptor
        /// listing the SP single logout service (HTTP-Redirect, when set), the NameID format and the assertion
        /// consumer service (HTTP-POST). Null when the SP entity id or the assertion consumer URL is missing.
        /// </summary>
        public string getSPMetadata()
        {
            if (string.IsNullOrWhiteSpace(SPEntityId) || string.IsNullOrWhiteSpace(SPAssertionConsumerServiceUrl))
                return null;

            var md = IdPMetadataParser.MetadataNamespace;
            var xmlSettings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };

            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, xmlSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("md", "EntityDescriptor", md);
                    writer.WriteAttributeString("entityID", SPEntityId.Trim());

                    writer.WriteStartElement("md", "SPSSODescriptor", md);
                    writer.WriteAttributeString("AuthnRequestsSigned", "false");
                    writer.WriteAttributeString("WantAssertionsSigned", "false");
                    writer.WriteAttributeString("protocolSupportEnumeration", ProtocolNamespace);

                    if (!string.IsNullOrWhiteSpace(SPSingleLogoutServiceUrl))
                    {
                        writer.WriteStartElement("md", "SingleLogoutService", md);
                        writer.WriteAttributeString("Binding", IdPMetadataParser.BindingHttpRedirect);
                        writer.WriteAttributeString("Location", SPSingleLogoutServiceUrl.Trim());
                        writer.WriteEndElement();
                    }

                    writer.WriteElementString("md", "NameIDFormat", md, NameIdFormatUnspecified);

                    writer.WriteStartElement("md", "AssertionConsumerService", md);
                    writer.WriteAttributeString("Binding", IdPMetadataParser.BindingHttpPost);
                    writer.WriteAttributeString("Location", SPAssertionConsumerServiceUrl.Trim());
                    writer.WriteAttributeString("index", "1");
                    writer.WriteAttributeString("isDefault", "true");
                    writer.WriteEndElement();

                    writer.WriteEndElement(); // SPSSODescriptor
                    writer.WriteEndElement(); // EntityDescriptor
                    writer.WriteEndDocument();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
