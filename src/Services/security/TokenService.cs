/*
 * Turns a Token into an opaque string and back: GenerateToken serializes it to XML with
 * XmlSerializer and passes the text to EncryptProxy.Encrypt, while LoadFromToken passes the string
 * to EncryptProxy.Decrypt and deserializes the resulting XML as a Token.
 */
using ValraNix.API.Entities;
using System.Xml.Serialization;
using System.IO;
using valranix.Services.security;

namespace ValraNix.API.Services.security
{
    public class TokenService
    {
        public static string GenerateToken(Token token)
        {
            return EncryptProxy.Encrypt(ToXml(token));
        }

        public static string ToXml(Token token)
        {
            XmlSerializer xmlSerializer;
            StringWriter stringWriter = new StringWriter();
            try
            {
                // The serializer is built from the runtime type, so a null token throws here at
                // GetType.
                xmlSerializer = new XmlSerializer(token.GetType());
                xmlSerializer.Serialize(stringWriter, token);
                return stringWriter.ToString();
            }
            catch
            {
                throw;
            }
        }

        public static Token LoadFromToken(string tokenValue)
        {
            StringReader stringReader = null;
            XmlSerializer xmlSerializer = null;
            string tokenXml = EncryptProxy.Decrypt(tokenValue);
            try
            {
                stringReader = new StringReader(tokenXml);
                xmlSerializer = new XmlSerializer(typeof(Token));
                // Malformed XML makes Deserialize throw InvalidOperationException.
                return xmlSerializer.Deserialize(stringReader) as Token;
            }
            catch
            {
                throw;
            }
        }
    }
}
