using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Calls the REST service of the Selvedex web side (the Tomcat application) to tell it of changes:
    /// sync triggers, licence updates, restarts.
    /// </summary>
    public class WebSelvedexService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>AppSettings key holding the base address of the Selvedex web REST service.</summary>
        public const string WEB_URL_SETTING = "SelvedexWebUrl";

        /// <summary>Placeholder, in addresses the callers pass, for that base address.</summary>
        private const string WEB_SYNC_PLACEHOLDER = "<<WebSync>>";

        private const int TIMEOUT_MS = 30000;

        /// <summary>
        /// POSTs <paramref name="body"/> to <paramref name="path"/> of the Selvedex web service
        /// (the path is appended to the base address).
        /// </summary>
        /// <returns>the answer's body</returns>
        /// <exception cref="WebException">the service is not set, cannot be reached or answers an error</exception>
        public static string SendRestToWeb(string path, string body)
        {
            string baseUrl = GetBaseUrl();
            string relative = path ?? "";
            if (!relative.StartsWith("/"))
            {
                relative = "/" + relative;
            }
            return Post(baseUrl + relative, body);
        }

        /// <summary>
        /// POSTs <paramref name="body"/> to <paramref name="url"/>, where "&lt;&lt;WebSync&gt;&gt;" stands for the
        /// base address of the Selvedex web service.
        /// </summary>
        /// <returns>the answer's body</returns>
        /// <exception cref="WebException">the service is not set, cannot be reached or answers an error</exception>
        public static string SendRestToWebSync(string url, string body)
        {
            string target = url ?? "";
            if (target.Contains(WEB_SYNC_PLACEHOLDER))
            {
                target = target.Replace(WEB_SYNC_PLACEHOLDER, GetBaseUrl());
            }
            return Post(target, body);
        }

        private static string GetBaseUrl()
        {
            string baseUrl = ConfigurationManager.AppSettings[WEB_URL_SETTING];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                log.Error("Setting " + WEB_URL_SETTING + " (address of the Selvedex web service) is missing");
                throw new WebException("Setting " + WEB_URL_SETTING + " is missing", WebExceptionStatus.NameResolutionFailure);
            }
            return baseUrl.Trim().TrimEnd('/');
        }

        private static string Post(string url, string body)
        {
            string content = body ?? "";
            log.Debug("Sending REST request to the Selvedex web service: POST " + url);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Timeout = TIMEOUT_MS;
                request.ReadWriteTimeout = TIMEOUT_MS;
                string trimmed = content.TrimStart();
                request.ContentType = trimmed.StartsWith("{") || trimmed.StartsWith("[")
                    ? "application/json; charset=utf-8"
                    : "text/plain; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                request.ContentLength = bytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string answer = reader.ReadToEnd();
                    log.Debug("Selvedex web service answered " + (int)response.StatusCode + " to " + url);
                    return answer;
                }
            }
            catch (WebException e)
            {
                HttpWebResponse errorResponse = e.Response as HttpWebResponse;
                log.Error("REST request to the Selvedex web service failed: POST " + url + ": "
                          + (errorResponse != null ? (int)errorResponse.StatusCode + " " : "") + e.Message);
                throw;
            }
            catch (UriFormatException e)
            {
                log.Error("Bad address for the Selvedex web service: " + url);
                throw new WebException("Bad address for the Selvedex web service: " + url, e);
            }
        }
    }
}
