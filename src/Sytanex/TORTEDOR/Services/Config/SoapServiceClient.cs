using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using log4net;

namespace Sytanex.TORTEDOR.Services.Config
{
    /// <summary>
    /// Reads the hunt-pilot queue counters of the queue server (QueueServerURL) through its PerfMon SOAP
    /// interface: perfmonCollectCounterData for the object "Cisco Hunt Pilots" on the server's host, answered
    /// with counters named \\host\Cisco Hunt Pilots(pilot)\counter.
    /// </summary>
    public class SoapServiceClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string PERFMON_NS = "http://schemas.cisco.com/ast/soap";
        private const string SOAP_ACTION = "http://schemas.cisco.com/ast/soap/action/#PerfmonPort#perfmonCollectCounterData";
        private const string HUNT_PILOT_OBJECT = "Cisco Hunt Pilots";
        private const int TIMEOUT_MS = 30000;

        /// <summary>
        /// One shared instance. SetParams and GetPerformCounterData may run on different threads,
        /// which is why the fields are read and written under sync.
        /// </summary>
        private static readonly SoapServiceClient instance = new SoapServiceClient();

        private readonly object sync = new object();
        private string _url;
        private string _username;
        private string _password;

        private SoapServiceClient()
        {
        }

        public static SoapServiceClient GetInstance()
        {
            return instance;
        }

        /// <summary>The PerfMon service URL of the queue server and its credentials.</summary>
        public void SetParams(string url, string username, string password)
        {
            lock (sync)
            {
                _url = url;
                _username = username;
                _password = password;
            }
        }

        /// <summary>
        /// Counter name → value for each hunt pilot of the list that the server reports (pilots it does not
        /// report are left out).
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> GetPerformCounterData(List<string> huntPilots)
        {
            // Copied under the lock so that one call uses one consistent URL and credential set,
            // even if SetParams runs meanwhile.
            string url, username, password;
            lock (sync)
            {
                url = _url;
                username = _username;
                password = _password;
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("SetParams was not called: no queue server URL");
            }

            // Blank names are dropped and the rest trimmed. An empty set, from a null or all-blank
            // list, keeps every pilot the server reports.
            HashSet<string> wanted = new HashSet<string>();
            foreach (string pilot in huntPilots ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(pilot))
                {
                    wanted.Add(pilot.Trim());
                }
            }

            Uri uri = new Uri(url);
            // The Host is the queue server's own host name taken from the URL and escaped for XML.
            // The object name is a constant with nothing to escape.
            string envelope =
                "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:soap=\"" + PERFMON_NS + "\">" +
                "<soapenv:Header/><soapenv:Body><soap:perfmonCollectCounterData>" +
                "<soap:Host>" + SecurityElement.Escape(uri.Host) + "</soap:Host>" +
                "<soap:Object>" + HUNT_PILOT_OBJECT + "</soap:Object>" +
                "</soap:perfmonCollectCounterData></soapenv:Body></soapenv:Envelope>";

            string answer;
            using (HttpClient client = new HttpClient())
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                client.Timeout = TimeSpan.FromMilliseconds(TIMEOUT_MS);
                // Basic authentication over UTF-8 "user:password"; a null user or password becomes
                // empty.
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes((username ?? "") + ":" + (password ?? "")));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                request.Headers.TryAddWithoutValidation("SOAPAction", "\"" + SOAP_ACTION + "\"");
                request.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
                // Synchronous send, bounded by the 30 s client timeout.
                using (HttpResponseMessage response = client.Send(request))
                {
                    // The body is read before the status check so that the server's fault text
                    // ends up in the exception.
                    answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException("perfmonCollectCounterData to " + uri + " answered HTTP " + (int)response.StatusCode + ": " + answer);
                    }
                }
            }

            XmlDocument document = new XmlDocument();
            // With no resolver, DTDs and external entities in the answer are not fetched.
            document.XmlResolver = null;
            document.LoadXml(answer);

            Dictionary<string, Dictionary<string, int>> data = new Dictionary<string, Dictionary<string, int>>();
            // Every element is visited. Those with both a Name and a Value child element count as
            // counters, whatever their namespace or depth; all other elements are skipped.
            foreach (XmlNode counter in document.GetElementsByTagName("*"))
            {
                XmlNode name = Child(counter, "Name");
                XmlNode value = Child(counter, "Value");
                if (name == null || value == null)
                {
                    continue;
                }
                // \\host\Cisco Hunt Pilots(2000)\CallsInQueue
                string path = name.InnerText;
                int open = path.IndexOf('(');
                int close = path.LastIndexOf(')');
                int slash = path.LastIndexOf('\\');
                // open is the first '(' and close the last ')', so a pilot name containing
                // parentheses stays whole. Paths without both, or without a backslash after the
                // ')', are skipped.
                if (open < 0 || close < open || slash < close)
                {
                    continue;
                }
                string pilot = path.Substring(open + 1, close - open - 1);
                string counterName = path.Substring(slash + 1);
                if (wanted.Count > 0 && !wanted.Contains(pilot))
                {
                    continue;
                }
                double number;
                // With the invariant culture, "3.5" parses the same under any server locale.
                // Non-numeric values are skipped.
                if (!double.TryParse(value.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    continue;
                }
                Dictionary<string, int> counters;
                if (!data.TryGetValue(pilot, out counters))
                {
                    counters = new Dictionary<string, int>();
                    data[pilot] = counters;
                }
                // Rounded to even, then clamped: 2.5 gives 2 and 1e12 gives int.MaxValue. A
                // repeated counter for the same pilot overwrites the earlier value.
                counters[counterName] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(number)));
            }
            log.Debug("Queue counters read for " + data.Count + " hunt pilots from " + uri);
            return data;
        }

        /// <summary>
        /// Matches by local name, so prefixed elements count too; only direct children are
        /// searched.
        /// </summary>
        private static XmlNode Child(XmlNode node, string localName)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.LocalName == localName)
                {
                    return child;
                }
            }
            return null;
        }
    }
}
