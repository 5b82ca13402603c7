/*
 * Converts RSA key parameters to and from an XML text form in which each parameter is Base64 text
 * inside its own element. Import parses the XML, checks the root element's name, fills an
 * RSAParameters from matching child elements and loads it into the key. Export reads the key's
 * parameters and formats them into a template string.
 */
using System;

internal static class RsaXmlExtensions
{
    public static void ImportXmlKey(this System.Security.Cryptography.RSA rsa, string xml) {
        System.Security.Cryptography.RSAParameters parameters = default(System.Security.Cryptography.RSAParameters);
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        // With no resolver, LoadXml does not fetch external resources that the XML refers to.
        document.XmlResolver = null;
        document.LoadXml(xml);

        // A root element with any other name throws before any parameter is read.
        if (!document.DocumentElement.Name.Equals(kt.dmx(123279))) {
            throw new System.Exception(kt.dmx(123218));
        }

        // Children with unrecognised names are skipped, a repeated name overwrites the earlier
        // value, and a missing element leaves its field null.
        foreach (System.Xml.XmlNode node in document.DocumentElement.ChildNodes) {
            string name = node.Name;
            if (name == kt.dmx(123298)) {
                parameters.Modulus = ReadValue(node);
            } else if (name == kt.dmx(123311)) {
                parameters.Exponent = ReadValue(node);
            } else if (name == kt.dmx(123318)) {
                parameters.P = ReadValue(node);
            } else if (name == kt.dmx(123320)) {
                parameters.Q = ReadValue(node);
            } else if (name == kt.dmx(123322)) {
                parameters.DP = ReadValue(node);
            } else if (name == kt.dmx(123327)) {
                parameters.DQ = ReadValue(node);
            } else if (name == kt.dmx(123200)) {
                parameters.InverseQ = ReadValue(node);
            } else if (name == kt.dmx(123211)) {
                parameters.D = ReadValue(node);
            }
        }

        rsa.ImportParameters(parameters);
    }
    public static string ExportXmlKey(this System.Security.Cryptography.RSA rsa, bool includePrivateParameters) {
        System.Security.Cryptography.RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);

        // The template receives eight arguments in the order Modulus, Exponent, P, Q, DP, DQ,
        // InverseQ, D. When includePrivateParameters is false the last six are null, and
        // string.Format renders them as empty text.
        return string.Format(kt.dmx(123006), ToBase64(parameters.Modulus), ToBase64(parameters.Exponent), ToBase64(parameters.P), ToBase64(parameters.Q), ToBase64(parameters.DP), ToBase64(parameters.DQ), ToBase64(parameters.InverseQ), ToBase64(parameters.D));
    }
    private static byte[] ReadValue(System.Xml.XmlNode node) {
        // Empty text gives null rather than an empty array, so a blank element is read back as an
        // absent field. Malformed Base64 throws FormatException.
        return string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText);
    }
    private static string ToBase64(byte[] value) {
        return value != null ? Convert.ToBase64String(value) : null;
    }
}
