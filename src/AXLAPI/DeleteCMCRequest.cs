/*
 * Removes a CMC entry through the AXLRequest base, found by uuid or by code. Both public methods
 * wrap the key in a one-element XML fragment and send it as removeCallManagerCmc; lookup by code
 * is refused when CMVersion is 0.
 */
using System;
using System.Xml;

namespace AXLAPI
{
	public class DeleteCMCRequest : AXLRequest
	{
		public DeleteCMCRequest (string server, string username, string password) : base(server, username, password) { }

		/// <summary>
		/// CreateTextNode escapes markup, so the code 12&amp;3 is sent as 12&amp;amp;3, and
		/// InnerXml gives just the fragment with no XML declaration.
		/// </summary>
		XmlDocument SendDeleteRequest (string elem, string codeStr)
		{
			XmlDocument requestDocument = new XmlDocument ();
			XmlNode codeElement;
			XmlElement root = requestDocument.CreateElement (elem);
			requestDocument.AppendChild (root);

			codeElement = requestDocument.CreateTextNode (codeStr);
			root.AppendChild (codeElement);

			return SendRequest ("removeCallManagerCmc", requestDocument.InnerXml);
		}

		public XmlDocument SendGUIDRequest (string uuid)
		{
			return SendDeleteRequest ("uuid", uuid);
		}

		public XmlDocument SendCodeRequest (string code)
		{
			if (CMVersion == 0)
				throw new NotImplementedException ("CMC code is not valid in this version of CallManager");
			
			return SendDeleteRequest ("code", code);
		}
	}
}
