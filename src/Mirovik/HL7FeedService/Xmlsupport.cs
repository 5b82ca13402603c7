/*
 * XmlSerializer helpers that write an object as XML to a file, stream or byte array without
 * namespace declarations, and read one back from a file or string. Every write path ends in
 * Serialize. The public read paths turn text into UTF-8 bytes and parse them through a
 * MemoryStream with the stream-based DeserializeFile. The License overload only swaps the argument
 * order for the generic writer.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Mirovik.ClientSdk.NetCore;

namespace Mirovik.HL7FeedService
{
	internal static class Xmlsupport
	{
		/// <summary>
		/// A new serializer is built for every call, keyed only on T.
		/// </summary>
		private static XmlSerializer CreateSerializer<T>()
		{
			return new XmlSerializer(typeof(T));
		}

		internal static void SerializeFile(string path, License license)
		{
			// Note the reversed argument order: path first here, content first in the generic
			// overload.
			SerializeFile(license, path);
		}

		internal static void SerializeFile<T>(T content, string filePath)
		{
			// FileMode.Create truncates an existing file or creates a new one.
			using (FileStream fileStream = File.Open(filePath, FileMode.Create))
			{
				Serialize(content, fileStream);
			}
		}

		internal static void Serialize<T>(T content, Stream stream)
		{
			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			//remove the xml namespaces from the output
			namespaces.Add("", "");
			
			// Passing the empty prefix mapping is what keeps the root element free of xmlns
			// attributes.
			CreateSerializer<T>().Serialize(stream, content, namespaces);
		}

		/// <summary>
		/// Despite the name, this serializes content into a byte array through an in-memory stream.
		/// </summary>
		internal static byte[] ContentByteDeserialize<T>(T content)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				Serialize(content, memoryStream);
				return memoryStream.ToArray();
			}
		}

		internal static string ContentStringDeserialize<T>(T content, Encoding encoding)
		{
			// The bytes are decoded with the caller's chosen encoding.
			return encoding.GetString(ContentByteDeserialize(content));
		}

		private static T DeserializeFile<T>(Stream stream)
		{
			return (T)CreateSerializer<T>().Deserialize(stream);
		}

		private static T DeserializeFileByFileInfo<T>(FileInfo file)
		{
			using (FileStream fileStream = file.Open(FileMode.Open, FileAccess.Read))
			{
				return Xmlsupport.DeserializeFile<T>(fileStream);
			}
		}

		internal static T DeserializeFile<T>(string filePath)
		{
			// The whole file is read as text and then re-encoded as UTF-8 before parsing.
			string xmlText = File.ReadAllText(filePath);
			return DeserializeByteContent<T>(Encoding.UTF8.GetBytes(xmlText));
		}

		private static T DeserializeByteContent<T>(byte[] byteContent)
		{
			using (MemoryStream memoryStream = new MemoryStream(byteContent))
			{
				return DeserializeFile<T>(memoryStream);
			}
		}

		internal static T DeserializeStringContent<T>(string content)
		{
			// Parses XML text held in memory through the same UTF-8 byte route as the file reader.
			return DeserializeByteContent<T>(Encoding.UTF8.GetBytes(content));
		}
	}
}
