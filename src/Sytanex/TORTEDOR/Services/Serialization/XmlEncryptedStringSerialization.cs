/*
 * Wraps a string so XmlSerializer stores it as ciphertext. WriteXml encrypts Value and writes it
 * as a serialized string element, marked with a Type attribute. ReadXml reads that element back
 * and decrypts it. Encrypt and Decrypt both derive the Triple DES key by MD5-hashing the UTF-8
 * passphrase, so a value round-trips only when both sides use the same passphrase.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Sytanex.TORTEDOR.Services.Serialization
{
    public class XmlEncryptedStringSerialization : IXmlSerializable
    {

        public XmlEncryptedStringSerialization() { }
        public XmlEncryptedStringSerialization(string value)
        {
            this.Value = value;
        }


        public string Value { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public string Encrypt(string value, string passphrase = "<passphrase>")
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // MD5 gives a 16-byte hash, which TripleDES accepts as a 128-bit two-part key.
            byte[] key = md5.ComputeHash(new UTF8Encoding().GetBytes(passphrase));

            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = key;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                try
                {
                    byte[] data = new UTF8Encoding().GetBytes(value);
                    ICryptoTransform cryptoTransform = tdes.CreateEncryptor();

                    // PKCS7 pads to the 8-byte block size, so a 5-byte UTF-8 input becomes 8
                    // cipher bytes, which encode as 12 Base64 characters.
                    var result = cryptoTransform.TransformFinalBlock(data, 0, data.Length);

                    return Convert.ToBase64String(result);

                }
                finally
                {
                    // Runs whether or not the transform throws.
                    tdes.Clear();
                    md5.Clear();
                }
            }

        }
        public string Decrypt(string value, string passphrase = "<passphrase>")
        {

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] key = md5.ComputeHash(new UTF8Encoding().GetBytes(passphrase));

            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = key;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                try
                {
                    // Non-Base64 input throws FormatException here, and a mismatched passphrase
                    // usually surfaces as a padding CryptographicException from
                    // TransformFinalBlock.
                    byte[] data = Convert.FromBase64String(value);
                    ICryptoTransform cryptoTransform = tdes.CreateDecryptor();

                    var result = cryptoTransform.TransformFinalBlock(data, 0, data.Length);

                    return new UTF8Encoding().GetString(result);
                }
                finally
                {
                    tdes.Clear();
                    md5.Clear();
                }
            }

        }

        public void ReadXml(XmlReader reader)
        {
            // Rejects an element with no attributes, since WriteXml always writes the Type
            // attribute.
            if (!reader.HasAttributes)
                throw new FormatException("Конкретный сериализатор не может десериализовать тип \"" + reader.GetAttribute("Type") + "\").");

            // Moves past the wrapper's start tag onto the inner string element that the serializer
            // expects.
            reader.Read();

            XmlSerializer valueSerializer = new XmlSerializer(typeof(string));
            Value = Decrypt((string)valueSerializer.Deserialize(reader), "Romka1234");
            // Consumes the wrapper's end tag so the outer reader continues after it.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {

            // A null Value produces only Type="nil" and no content.
            if (Value == null)
            {
                writer.WriteAttributeString("Type", "nil");
                return;
            }

            XmlSerializer valueSerializer = new XmlSerializer(typeof(string));


            writer.WriteAttributeString("Type", typeof(string).AssemblyQualifiedName);

            // Uses the same passphrase as ReadXml so the two stay symmetric.
            valueSerializer.Serialize(writer, Encrypt(this.Value, "Romka1234"));



        }
    }
}
