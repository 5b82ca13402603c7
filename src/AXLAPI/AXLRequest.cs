using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;

namespace AXLAPI
{
    /// <summary>
    /// One AXL (SOAP) request to a CUCM publisher: POST of a SOAP envelope to the AXL URL with Basic credentials.
    /// The URL is AppSettings["AxlUrlFormat"] with {0} = Server (default https://{0}:8443/axl/); the AXL schema
    /// version is AppSettings["AxlApiVersion"] (default 12.5); AppSettings["AxlTrustAllCertificates"] = true
    /// accepts the self-signed certificate of a CUCM.
    /// A SOAP fault raises AXLException; no AXL answer (transport error, HTTP error without fault) raises AXLWebException.
    /// </summary>
    public class AXLRequest
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string OPERATION_SQLUPDATE = "executeSQLUpdate";

        private const string URL_FORMAT_KEY = "AxlUrlFormat";
        private const string DEFAULT_URL_FORMAT = "https://{0}:8443/axl/";
        private const string API_VERSION_KEY = "AxlApiVersion";
        private const string DEFAULT_API_VERSION = "12.5";
        private const string TRUST_ALL_CERTIFICATES_KEY = "AxlTrustAllCertificates";
        private const string SOAP_ENVELOPE_NS = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string AXL_NS = "http://www.cisco.com/AXL/API/";
        private const int DEFAULT_TIMEOUT = 30000;

        private string m_server;
        private readonly string m_username;
        private readonly string m_password;
        private readonly string m_apiVersion;
        private bool m_ignoreProxy;
        private int m_timeout = DEFAULT_TIMEOUT;

        /// <summary>True when debug logging is on: subclasses then print their request data.</summary>
        protected bool m_debug = log.IsDebugEnabled;

        public AXLRequest(string server, string username, string password)
        {
            m_server = server;
            m_username = username;
            m_password = password;
            string version = ConfigurationManager.AppSettings[API_VERSION_KEY];
            m_apiVersion = string.IsNullOrWhiteSpace(version) ? DEFAULT_API_VERSION : version.Trim();
        }

        /// <summary>Host name or IP address of the CUCM (put into the AXL URL).</summary>
        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }

        /// <summary>True: connect directly, without the system proxy.</summary>
        public bool IgnoreProxy
        {
            get { return m_ignoreProxy; }
            set { m_ignoreProxy = value; }
        }

        /// <summary>Time allowed for the whole request, in milliseconds.</summary>
        public int Timeout
        {
            get { return m_timeout; }
            set { m_timeout = value; }
        }

        /// <summary>Major version of the AXL schema the requests are sent for (12 for 12.5); 0 when unknown (old CallManager).</summary>
        public int CMVersion
        {
            get
            {
                int major;
                string[] parts = m_apiVersion.Split('.');
                return int.TryParse(parts[0], out major) ? major : 0;
            }
        }

        /// <summary>Sends the request that a request type defines; the plain AXLRequest defines none.</summary>
        public virtual XmlDocument SendRequest()
        {
            throw new InvalidOperationException(GetType().Name + " defines no AXL operation; call SendRequest(operation, data)");
        }

        /// <summary>
        /// Sends operation with data (the inner XML of the operation element) and returns the SOAP answer.
        /// </summary>
        public virtual XmlDocument SendRequest(string operation, string data)
        {
            string urlFormat = ConfigurationManager.AppSettings[URL_FORMAT_KEY];
            if (string.IsNullOrWhiteSpace(urlFormat))
            {
                urlFormat = DEFAULT_URL_FORMAT;
            }
            // an empty or bad server gives a UriFormatException, as AxlService.GetValidCucm expects
            Uri url = new Uri(string.Format(urlFormat.Trim(), m_server));

            string envelope =
                "<soapenv:Envelope xmlns:soapenv=\"" + SOAP_ENVELOPE_NS + "\" xmlns:ns=\"" + AXL_NS + m_apiVersion + "\">" +
                "<soapenv:Header/><soapenv:Body><ns:" + operation + ">" + (data ?? "") + "</ns:" + operation + ">" +
                "</soapenv:Body></soapenv:Envelope>";
            if (m_debug)
            {
                log.Debug("AXL request to " + url + ": " + envelope);
            }

            HttpClientHandler handler = new HttpClientHandler();
            handler.UseProxy = !m_ignoreProxy;
            if (string.Equals(ConfigurationManager.AppSettings[TRUST_ALL_CERTIFICATES_KEY], "true", StringComparison.OrdinalIgnoreCase))
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            int statusCode;
            string reason;
            string answer;
            using (HttpClient client = new HttpClient(handler))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                if (m_timeout > 0)
                {
                    client.Timeout = TimeSpan.FromMilliseconds(m_timeout);
                }
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes((m_username ?? "") + ":" + (m_password ?? "")));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                request.Headers.TryAddWithoutValidation("SOAPAction", "\"CUCM:DB ver=" + m_apiVersion + " " + operation + "\"");
                request.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
                try
                {
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        statusCode = (int)response.StatusCode;
                        reason = response.ReasonPhrase;
                        answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
                catch (HttpRequestException e)
                {
                    throw new AXLWebException("AXL " + operation + " to " + url + " failed: " + e.Message, e);
                }
                catch (OperationCanceledException e)
                {
                    throw new AXLWebException("AXL " + operation + " to " + url + " timed out after " + m_timeout + " ms", e);
                }
                catch (IOException e)
                {
                    throw new AXLWebException("AXL " + operation + " to " + url + " failed: " + e.Message, e);
                }
            }

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            bool isXml = true;
            try
            {
                document.LoadXml(answer);
            }
            catch (XmlException)
            {
                isXml = false;
            }

            XmlNode fault = isXml ? FindFault(document) : null;
            if (fault != null)
            {
                throw new AXLException("AXL " + operation + " to " + url + " failed: " + FaultText(fault));
            }
            if (statusCode < 200 || statusCode > 299)
            {
                throw new AXLWebException("AXL " + operation + " to " + url + " answered HTTP " + statusCode + " " + reason);
            }
            if (!isXml)
            {
                throw new AXLException("AXL " + operation + " to " + url + ": the answer is not XML");
            }
            return document;
        }

        private static XmlNode FindFault(XmlDocument document)
        {
            XmlNodeList faults = document.GetElementsByTagName("Fault", SOAP_ENVELOPE_NS);
            return faults.Count > 0 ? faults[0] : null;
        }

        // faultstring, with the AXL error code and message of the detail when present
        private static string FaultText(XmlNode fault)
        {
            string text = "";
            foreach (XmlNode child in fault.ChildNodes)
            {
                if (child.LocalName == "faultstring")
                {
                    text = child.InnerText;
                }
            }
            XmlElement faultElement = fault as XmlElement;
            if (faultElement != null)
            {
                XmlNodeList codes = faultElement.GetElementsByTagName("axlcode");
                XmlNodeList messages = faultElement.GetElementsByTagName("axlmessage");
                if (messages.Count > 0 && messages[0].InnerText != text)
                {
                    text += (text.Length > 0 ? ": " : "") + messages[0].InnerText;
                }
                if (codes.Count > 0)
                {
                    text += " (axlcode " + codes[0].InnerText + ")";
                }
            }
            return text;
        }
    }
}
