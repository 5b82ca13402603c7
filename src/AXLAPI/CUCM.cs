/*
 * Both methods look up device details from the AXL service on the given server and parse the XML
 * reply. Each builds a request body by filling a template with numbered per-device fragments, then
 * posts it synchronously over HTTPS on port 8443 under the axl path with the given credentials.
 * The request and response are written to the console and the reply is loaded into an XmlDocument.
 * A count element is read first, then only device elements whose attribute matches an expected
 * value are kept. Each call creates its own poster, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace AXLAPI
{
        public class CUCM
        {
            /// <summary>
            /// Turns the reply into new Phone objects carrying description, extension and ip; only
            /// each input Phone's name is sent. It returns an empty list, never null, when the
            /// reply has no count element.
            /// </summary>
            public static List<Phone> GetInfoForDevices(string server,string username,string password, List<Phone> devices)
            {
			string SOAResponse;
			HttpRequest.SyncPostRequest poster = new HttpRequest.SyncPostRequest(string.Format("https://{0}:8443/axl/",server));

			poster.contentType = kt.dmx (86259);
			poster.J2EECompatible = true;
			poster.AddHeader (kt.dmx (86103), kt.dmx (86112));

                        string body =
                            kt.dmx (88096);


                        string DeviceTemplate = kt.dmx (86360);

                        string loginInfo = kt.dmx (86714);

                        StringBuilder shellString = new StringBuilder ();
                        StringBuilder devString = new StringBuilder ();

			int div;

			// Both loops start at 3 and advance in step, so fragment k in each builder carries the
			// same index; three devices give indices 3, 4 and 5 in both. Changing one start value
			// alone would misalign the pairs.
			div = 3;
                        foreach (Phone d in devices) {
				shellString.Append (string.Format (DeviceTemplate, div));
				++div;
				}
			div = 3;
			foreach(Phone d in devices) {
				devString.Append(string.Format(loginInfo,div,d.name));
				++div;
				}

                       // The outer template takes the shell fragments as argument 0 and the name
                       // fragments as argument 1; string.Format throws FormatException if its
                       // placeholders do not fit.
                       body = string.Format(body,shellString.ToString(),devString.ToString());

                       Console.WriteLine(body);

                       poster.SetCredentials(username,password);
                       // SendRequest blocks until the reply text arrives, and LoadXml below throws
                       // XmlException if that text is not well-formed XML.
                       SOAResponse = poster.SendRequest(body);

				Console.WriteLine(SOAResponse);

                        XmlDocument doc = new XmlDocument();

                        doc.LoadXml(SOAResponse);

			XmlNodeList matches;

			matches = doc.GetElementsByTagName (kt.dmx (86051));

                        if (matches == null || matches.Count <= 0) return new List<Phone>();

                        XmlNode node = matches[0]; 

                        if (node == null) return new List<Phone>();

                        string devNameInfo = node.InnerText;


                        List<Phone> foundPhones = new List<Phone>();

                        XmlNodeList devList = doc.GetElementsByTagName(kt.dmx (85976));
                        foreach (System.Xml.XmlNode childNode in devList)
                        {
                            // Device elements whose attribute has any other value are skipped, so
                            // the result can be shorter than the input list.
                            if (((XmlNode)childNode.Attributes[kt.dmx (85897)]).Value == kt.dmx (85949))
                            {
 				string devID = childNode.SelectSingleNode(kt.dmx (85881)).InnerText;
				Phone temp = new Phone(devID);
					
					temp.description = childNode.SelectSingleNode(kt.dmx (85803)).InnerText;
					temp.extension = childNode.SelectSingleNode(kt.dmx (85815)).InnerText;
					temp.ip = childNode.SelectSingleNode(kt.dmx (85697)).InnerText;

					foundPhones.Add(temp);
                            }
                        }

                        return foundPhones;
                    }


                    /// <summary>
                    /// Sends the same kind of request for one device at index 3 and returns text
                    /// taken from the first matching device element. It returns null when the count
                    /// element is missing or nothing matches.
                    /// </summary>
                    public static string GetIPForDevice(string server, string username, string password, string deviceName)
                    {
			string SOAResponse;
			HttpRequest.SyncPostRequest poster = new HttpRequest.SyncPostRequest(string.Format("https://{0}:8443/axl/",server));

			poster.contentType = kt.dmx (83405);
			poster.J2EECompatible = true;
			poster.AddHeader (kt.dmx (83457), kt.dmx (83466));

                        string body =
                            kt.dmx (85345);

                        string DeviceTemplate = kt.dmx (83412);

                        string loginInfo = kt.dmx (83452);

                        StringBuilder shellString = new StringBuilder ();
                        StringBuilder devString = new StringBuilder ();

			int div;

			div = 3;
			shellString.Append (string.Format (DeviceTemplate, div));
			devString.Append (string.Format (loginInfo, div, deviceName));

                        body = string.Format(body,shellString.ToString(),devString.ToString());

                       Console.WriteLine(body);

                       poster.SetCredentials(username,password);
                       SOAResponse = poster.SendRequest(body);

				Console.WriteLine(SOAResponse);

                        XmlDocument doc = new XmlDocument();

                        doc.LoadXml(SOAResponse);

			XmlNodeList matches;

			matches = doc.GetElementsByTagName (kt.dmx (83434));

                        if (matches == null || matches.Count <= 0) return null;

                        XmlNode node = matches[0]; 

                        if (node == null) return null;

                        string devNameInfo = node.InnerText;

                        // Convert.ToInt32 throws FormatException on non-numeric text; a count of 0
                        // or less becomes an AXLException naming the device and server.
                        if (Convert.ToInt32(devNameInfo) < 1) throw new AXLException(string.Format(kt.dmx (83098), deviceName, server));

                        XmlNodeList devList = doc.GetElementsByTagName(kt.dmx (83011));

                        foreach (System.Xml.XmlNode childNode in devList) { 

                            if (((XmlNode)childNode.Attributes[kt.dmx (83014)]).Value == kt.dmx (83025)) {
					// Returns inside the loop, so any later matching elements are ignored.
					string devName = childNode.SelectSingleNode(kt.dmx (83036)).InnerText;
 					string devID = childNode.SelectSingleNode(kt.dmx (83043)).InnerText;
					string devIP = devID;

					return devIP;
				}
			}

			return null;

                    }
                    
            }

}
