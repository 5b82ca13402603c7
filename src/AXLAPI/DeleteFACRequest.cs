/*
 * Removes a feature access code through the AXLRequest base, found by uuid or by name. Both paths
 * build a one-element XML fragment and send it as removeFeatureAccessCode; lookup by name is
 * refused when CMVersion is 0.
 */
using System;
using System.Xml;

namespace AXLAPI
{
	public class DeleteFACRequest : AXLRequest
	{
		public DeleteFACRequest (string server, string username, string password) : base(server, username, password) { }

		/// <summary>
		/// The element name picks the lookup key, and the text node escapes characters such as &lt;
		/// and &amp; in the content.
		/// </summary>
		XmlDocument SendDeleteRequest (string elem, string content)
		{
			XmlDocument requestDocument = new XmlDocument ();
			XmlNode codeElement;
			XmlElement root = requestDocument.CreateElement (elem);
			requestDocument.AppendChild (root);

			codeElement = requestDocument.CreateTextNode (content);
			root.AppendChild (codeElement);

			return SendRequest ("removeFeatureAccessCode", requestDocument.InnerXml);
		}

		public XmlDocument SendGUIDRequest (string uuid)
		{
			return SendDeleteRequest ("uuid", uuid);
		}

		public XmlDocument SendNameRequest (string name)
		{
			if (CMVersion == 0)
				throw new NotImplementedException ("FAC name is not valid in this version of CallManager");
			
			return SendDeleteRequest ("name", name);
		}
	}
}
