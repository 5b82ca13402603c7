using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;
using valranix.Entities;

namespace ValraNix.API.Services
{
    /// <summary>
    /// SAML 2.0 metadata for the SSO settings (api/sso/import, api/sso/export): reads an identity provider's
    /// metadata into a dictionary, reads a stored <see cref="SSO"/> into the same kind of dictionary, and turns
    /// such a dictionary into <see cref="Saml2Settings"/>.
    /// Dictionary keys (IdP): entityID, IDPLogon, IDPLogout, CertificateX509, CertificateX509Signing,
    /// CertificateX509Encrytion; (SP, from the entity): SPEntityID, SPMetadaURL, SPAssertionConsumerURL,
    /// SPSingleLogoutURL; and Name, Type, TypeConfiguration, Enabled.
    /// </summary>
    public class IdPMetadataParser
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";
        internal const string XmlDSigNamespace = "http://www.w3.org/2000/09/xmldsig#";
        internal const string BindingHttpRedirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        internal const string BindingHttpPost = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        private const string KeyEntityId = "entityID";
        private const string KeyIdpLogon = "IDPLogon";
        private const string KeyIdpLogout = "IDPLogout";
        private const string KeyCertificate = "CertificateX509";
        private const string KeyCertificateSigning = "CertificateX509Signing";
        private const string KeyCertificateEncryption = "CertificateX509Encrytion";
        private const string KeySpEntityId = "SPEntityID";
        private const string KeySpMetadataUrl = "SPMetadaURL";
        private const string KeySpAssertionConsumerUrl = "SPAssertionConsumerURL";
        private const string KeySpSingleLogoutUrl = "SPSingleLogoutURL";
        private const string KeyName = "Name";
        private const string KeyType = "Type";
        private const string KeyTypeConfiguration = "TypeConfiguration";
        private const string KeyEnabled = "Enabled";

        /// <summary>
        /// Reads the first md:EntityDescriptor holding an md:IDPSSODescriptor (the document element, or one inside
        /// md:EntitiesDescriptor): entityID; IDPLogon and IDPLogout, the Location of SingleSignOnService and
        /// SingleLogoutService (HTTP-Redirect binding first, then HTTP-POST, then the first listed);
        /// CertificateX509Signing and CertificateX509Encrytion, the base64 ds:X509Certificate of the KeyDescriptors
        /// with use "signing" / "encryption" (one without use serves both), present only when found;
        /// CertificateX509, the signing certificate (else the encryption one), "" when there is none.
        /// An empty dictionary when the document holds no identity provider.
        /// </summary>
        public static Dictionary<string, object> parseXML(XmlDocument xmlDocument)
        {
            var result = new Dictionary<string, object>();
            if (xmlDocument?.DocumentElement == null)
                return result;

            var ns = new XmlNamespaceManager(xmlDocument.NameTable);
            ns.AddNamespace("md", MetadataNamespace);
            ns.AddNamespace("ds", XmlDSigNamespace);

            var idp = xmlDocument.SelectSingleNode("//md:EntityDescriptor/md:IDPSSODescriptor", ns) as XmlElement;
            if (idp == null)
            {
                log.Error("The metadata holds no md:EntityDescriptor/md:IDPSSODescriptor");
                return result;
            }
            var entity = (XmlElement)idp.ParentNode;

            var entityId = entity.GetAttribute("entityID").Trim();
            if (entityId.Length > 0)
                result[KeyEntityId] = entityId;

            var logon = SelectEndpoint(idp, "md:SingleSignOnService", ns);
            if (logon != null)
                result[KeyIdpLogon] = logon;
            var logout = SelectEndpoint(idp, "md:SingleLogoutService", ns);
            if (logout != null)
                result[KeyIdpLogout] = logout;

            string signing = null;
            string encryption = null;
            foreach (XmlElement keyDescriptor in idp.SelectNodes("md:KeyDescriptor", ns))
            {
                var certificateNode = keyDescriptor.SelectSingleNode("ds:KeyInfo//ds:X509Certificate", ns);
                if (certificateNode == null)
                    continue;
                var certificate = StripWhitespace(certificateNode.InnerText);
                if (certificate.Length == 0)
                    continue;

                var use = keyDescriptor.GetAttribute("use").Trim();
                if ((use.Length == 0 || use == "signing") && signing == null)
                    signing = certificate;
                if ((use.Length == 0 || use == "encryption") && encryption == null)
                    encryption = certificate;
            }

            if (signing != null)
                result[KeyCertificateSigning] = signing;
            if (encryption != null)
                result[KeyCertificateEncryption] = encryption;
            result[KeyCertificate] = signing ?? encryption ?? string.Empty;

            log.Debug("IdP metadata read: entityID " + entityId + ", logon " + logon + ", logout " + logout +
                      ", signing certificate " + (signing != null) + ", encryption certificate " + (encryption != null));
            return result;
        }

        /// <summary>The settings of a stored SSO configuration, under the keys listed on the class.</summary>
        public static Dictionary<string, object> parserMongoEntity(SSO sso)
        {
            var result = new Dictionary<string, object>();
            if (sso == null)
                return result;

            result[KeyName] = sso.Name;
            result[KeyType] = sso.Type;
            result[KeyTypeConfiguration] = sso.TypeConfiguration;
            result[KeyEnabled] = sso.Enabled;
            result[KeyEntityId] = sso.IDPEntityID;
            result[KeyIdpLogon] = !string.IsNullOrEmpty(sso.IDPEndPoint) ? sso.IDPEndPoint : sso.IDPHost;
            result[KeyIdpLogout] = sso.IDPLogoutEndPoint;
            result[KeyCertificate] = sso.CertificateX509;
            result[KeyCertificateSigning] = !string.IsNullOrEmpty(sso.CertificateX509Signing) ? sso.CertificateX509Signing : sso.CertificateX509;
            result[KeyCertificateEncryption] = !string.IsNullOrEmpty(sso.CertificateX509Encrytion) ? sso.CertificateX509Encrytion : sso.CertificateX509;
            result[KeySpEntityId] = sso.SPEntityID;
            result[KeySpMetadataUrl] = sso.SPMetadaURL;
            result[KeySpAssertionConsumerUrl] = sso.SPAssertionConsumerURL;
            result[KeySpSingleLogoutUrl] = sso.SPSingleLogoutURL;
            return result;
        }

        /// <summary>The SP settings (SPEntityID, SPAssertionConsumerURL, SPSingleLogoutURL) of a dictionary made by
        /// <see cref="parserMongoEntity"/>; missing keys stay null.</summary>
        public static Saml2Settings injectIntoSettings(Dictionary<string, object> settings)
        {
            var result = new Saml2Settings();
            if (settings == null)
                return result;

            result.SPEntityId = GetString(settings, KeySpEntityId);
            result.SPAssertionConsumerServiceUrl = GetString(settings, KeySpAssertionConsumerUrl);
            result.SPSingleLogoutServiceUrl = GetString(settings, KeySpSingleLogoutUrl);
            return result;
        }

        private static string GetString(Dictionary<string, object> settings, string key)
        {
            if (!settings.TryGetValue(key, out var value) || value == null)
                return null;
            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private static string SelectEndpoint(XmlElement descriptor, string element, XmlNamespaceManager ns)
        {
            string first = null;
            string post = null;
            foreach (XmlElement endpoint in descriptor.SelectNodes(element, ns))
            {
                var location = endpoint.GetAttribute("Location").Trim();
                if (location.Length == 0)
                    continue;
                var binding = endpoint.GetAttribute("Binding").Trim();
                if (binding == BindingHttpRedirect)
                    return location;
                if (binding == BindingHttpPost && post == null)
                    post = location;
                if (first == null)
                    first = location;
            }
            return post ?? first;
        }

        private static string StripWhitespace(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (!char.IsWhiteSpace(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
