using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Sytanex.TORTEDOR.Services.Serialization
{
	/// <summary>
	/// Provides support for serializing a string to an encrypted string representation.
	/// </summary>
	public class XmlEncryptedStringSerialization : IXmlSerializable
	{
		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>
		/// The value.
		/// </value>
		public string Value { get; set; }

		/// <summary>
		/// No schema defined.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return (null);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public XmlEncryptedStringSerialization()
		{
		}
		/// <summary>
		/// Constructor with the value to encrypt.
		/// </summary>
		/// <param name="value">The value to encrypt.</param>
		public XmlEncryptedStringSerialization(string value)
		{
			Value = value;
		}

		/// <summary>
		/// Triple DES keyed with the 16-byte MD5 hash of the UTF-8 passphrase, which is the two-key
		/// form. The output is Base64. Decrypt must get the same passphrase.
		/// </summary>
		public string Encrypt(string value, string passphrase = "<PASSPHRASE>")
		{
			MD5CryptoServiceProvider hash_md5 = new MD5CryptoServiceProvider();
			byte[] key_md5 = null;
			byte[] result = null;

			// now encrypt the password with the key
			UTF8Encoding utf8Encoding = new System.Text.UTF8Encoding();

			key_md5 = hash_md5.ComputeHash(utf8Encoding.GetBytes(passphrase));

			TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();

			try
			{
				des.Key = key_md5;
				des.Mode = CipherMode.ECB; // note: ECB mode is unsafe, but OK for our purposes
				des.Padding = PaddingMode.PKCS7;

				byte[] data = utf8Encoding.GetBytes(value);

				try
				{
					ICryptoTransform encryptor = des.CreateEncryptor();

					result = encryptor.TransformFinalBlock(data, 0, data.Length);
				}
				finally
				{
					// The algorithm and hash objects serve this single call and are cleared right
					// after the transform.
					des.Clear();
					hash_md5.Clear();
				}
			}
			finally
			{
				des.Dispose();
			}

			return (Convert.ToBase64String(result));
		}

		public string Decrypt(string value, string passphrase = "<PASSPHRASE>")
		{
			MD5CryptoServiceProvider hash_md5 = new MD5CryptoServiceProvider();
			byte[] key_md5 = null;
			TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
			byte[] result = null;

			// now decrypt the password with the key
			UTF8Encoding utf8Encoding = new System.Text.UTF8Encoding();

			key_md5 = hash_md5.ComputeHash(utf8Encoding.GetBytes(passphrase));

			// Invalid Base64 throws FormatException here. A wrong passphrase usually fails the
			// PKCS7 padding check in TransformFinalBlock with CryptographicException.
			byte[] data = Convert.FromBase64String(value);

			try
			{
				des.Key = key_md5;
				des.Mode = CipherMode.ECB; // note: ECB mode is unsafe, but OK for our purposes
				des.Padding = PaddingMode.PKCS7;

				ICryptoTransform decryptor = des.CreateDecryptor();

				result = decryptor.TransformFinalBlock(data, 0, data.Length);
			}
			finally
			{
				des.Clear();
				hash_md5.Clear();
			}

			return (utf8Encoding.GetString(result));
		}

		/// <summary>
		/// Translates from an XML represtation to the correct type but decrypts it.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			XmlSerializer serializer;

			// Expects the type attribute that WriteXml puts on the element; an element without
			// attributes is rejected.
			if (!reader.HasAttributes)
				throw new FormatException("Called XmlEncryptedString.ReadXml() when the node doesn't" +
										  " have any attributes");

			// Move past container
			reader.Read();

			// Decrypt value from Base64 encoded string
			serializer = new XmlSerializer(typeof(string));
			// Reads the nested string element that WriteXml serialises and decrypts its Base64
			// text.
			Value = Decrypt((string)serializer.Deserialize(reader), "<PASSPHRASE>");

			// Move past end element
			reader.ReadEndElement();
		}

		/// <summary>
		/// The method encrypts the password value and writes the XML representation.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			string value = Value;

			// A null Value writes only the type attribute, set to "true", and no child element.
			if (value == null)
			{
				writer.WriteAttributeString("type", "true");
				return;
			}

			// Write type of the value
			writer.WriteAttributeString("type", typeof(string).AssemblyQualifiedName);
			XmlSerializer serializer = new XmlSerializer(typeof(string));
			// The Base64 ciphertext is written as a nested string element through XmlSerializer;
			// ReadXml reads it back the same way.
			serializer.Serialize(writer, Encrypt(Value, "<PASSPHRASE>"));
		}
	}
}
