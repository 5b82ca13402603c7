/*
 * Wraps a SOAP/XML client library for a call-manager server: it sends SQL and command requests,
 * probes a server and reads its version, and switches a device's status. One shared instance is
 * reached through Instance. GetValidCucm uses the probe (SendAxlTestReq) to choose a reachable
 * host from up to three candidates. The probe stores what it reads in the public version field, so
 * concurrent callers overwrite each other's value. Some methods return null when the library
 * throws AXLWebException, while others let exceptions reach the caller.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;

using AXLAPI;

using log4net;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading;

using System.Xml;


namespace mirovik.console.services
{
    public class AxlService
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string version;

        /// <summary>
        /// Falls back to 5000 whenever the configured text is not a valid integer, including when
        /// it is null or empty.
        /// </summary>
        private int RequestTimeout
        {
            get
            {
                string setting = kt.dmx(117157);
                int timeout;
                if (int.TryParse(setting, out timeout))
                {
                    return timeout;
                }
                else
                {
                    return 5000;
                }
            }
        }

        public System.Xml.XmlDocument ExecuteSqlQuery(string axlIp, string axlUser, string axlPassword, string cmd)
        {
            try
            {
                AXLAPI.ExecuteSQLRequest req = new AXLAPI.ExecuteSQLRequest(axlIp, axlUser, axlPassword);
                req.Server = axlIp;
                string ignoreProxySetting = kt.dmx(116485);
                bool ignoreProxy;
                // The proxy is bypassed unless the setting parses as false, so a missing or
                // malformed value (for example "yes") means ignoreProxy = true.
                if ((!Boolean.TryParse(ignoreProxySetting, out ignoreProxy)) || ignoreProxy)
                {
                    ignoreProxy = true;
                }
                req.IgnoreProxy = ignoreProxy;
                return req.SendRequest(kt.dmx(116637), cmd);
            }
            catch (AXLAPI.AXLWebException ex)
            {
                // An AXLWebException yields null, so callers must null-check; any other exception
                // reaches the caller.
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh request from the credentials and delegates to the overload below.
        /// </summary>
        private System.Xml.XmlDocument SendAxlRequestVs2(string cmd, string data, string url, string username, string password)
        {
            AXLAPI.AXLRequest req = new AXLAPI.AXLRequest(url, username, password);
            return SendAxlRequestVs2(req, cmd, data, url);
        }

        private System.Xml.XmlDocument SendAxlRequestVs2(AXLAPI.AXLRequest req, string cmd, string data, string url)
        {
            try
            {
                // Every request sent here bypasses the proxy, and an AXLWebException is passed on
                // to the caller.
                req.Server = url;
                req.IgnoreProxy = true;
                return req.SendRequest(cmd, data);
            }
            catch (AXLAPI.AXLWebException ex)
            {
                throw;
            }
        }

        public System.Xml.XmlDocument SendAxlRequest(AXLAPI.AXLRequest req, string username, string password, string AuthUrl)
        {
            try
            {
                req.IgnoreProxy = true;
                // Sets the proxy bypass before sending, and returns null on AXLWebException.
                return req.SendRequest(username, password);
            }
            catch (AXLAPI.AXLWebException ex)
            {
                return null;
            }
        }

        public static AxlService Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested()
            {
            }

            internal static readonly AxlService instance = new AxlService();
        }
        /// <summary>
        /// Test AXL
        /// </summary>
        public bool SendAxlTestReq(string cucmIp, string user, string password)
        {
            return SendAxlTestReq(cucmIp, user, password, 0);
        }
        /// <summary>
        /// A timeout of zero or less keeps the request's own default. Unlike the send helpers
        /// above, this probe goes through the proxy.
        /// </summary>
        public bool SendAxlTestReq(string cucmIp, string user, string password, int timeout)
        {
            if (cucmIp == null) return false;
            AXLAPI.AXLRequest req = new AXLAPI.AXLRequest(cucmIp, user, password);
            if (timeout > 0)
            {
                req.Timeout = timeout;
            }
            req.IgnoreProxy = false;

            System.Xml.XmlDocument doc = req.SendRequest(kt.dmx(116422), "");
            // If several matching elements exist, the loop keeps only the last one's text in the
            // shared version field.
            System.Xml.XmlNodeList versions = doc.GetElementsByTagName(kt.dmx(116476));

            for (int versionCount = 0; versionCount < versions.Count; versionCount++)
            {
                this.version = versions[versionCount].InnerXml;
            }

            log.Debug(kt.dmx(116360) + version);
            // Success means at least one matching element was found. Exceptions thrown by
            // SendRequest are not caught here; GetValidCucm handles them.
            return versions.Count > 0;
        }

        /// <summary>
        /// Lấy thông tin CUCM
        /// </summary>
        public string getCUCMVersion(string cucmIp, string user, string password)
        {
            return getCUCMVersion(cucmIp, user, password, 0);
        }
        public string getCUCMVersion(string cucmIp, string user, string password, int timeout)
        {
            // Reads the result into a local and returns it, leaving the shared field unchanged. It
            // returns null when the IP is null or no element matches.
            string cucmVersion = null;
            if (cucmIp == null) return null;
            AXLAPI.AXLRequest req = new AXLAPI.AXLRequest(cucmIp, user, password);
            if (timeout > 0)
            {
                req.Timeout = timeout;
            }
            req.IgnoreProxy = false;

            System.Xml.XmlDocument doc = req.SendRequest(kt.dmx(116344), "");
            System.Xml.XmlNodeList versions = doc.GetElementsByTagName(kt.dmx(116230));
            for (int versionCount = 0; versionCount < versions.Count; versionCount++)
            {
                cucmVersion = versions[versionCount].InnerXml;
            }

            log.Debug(kt.dmx(116245) + version);
            return cucmVersion;
        }

        /// <summary>
        /// Check valid cucm
        /// </summary>
        public string GetValidCucm(string primaryCucm, string secondaryCucm, string tertiaryCucm, string CUCMAppUser, string CUCMAppPassword)
        {
            return GetValidCucm(primaryCucm, secondaryCucm, tertiaryCucm, CUCMAppUser, CUCMAppPassword, 0);
        }
        public string GetValidCucm(string primaryCucm, string secondaryCucm, string tertiaryCucm, string CUCMAppUser, string CUCMAppPassword, int timeout)
        {
            // lấy primary IP address, nếu ko vào cái secondary, tertiary
            string cucmIp = string.Empty;
            // Starts from the first non-empty address in priority order.
            if (!string.IsNullOrEmpty(primaryCucm))
            {
                cucmIp = primaryCucm;
            }
            else if (!string.IsNullOrEmpty(secondaryCucm))
            {
                cucmIp = secondaryCucm;
            }
            else if (!string.IsNullOrEmpty(tertiaryCucm))
            {
                cucmIp = tertiaryCucm;
            }

            // nếu ko có địa chỉ sẽ lỗi luôn
            if (string.IsNullOrEmpty(cucmIp))
                return null;

            // Makes at most three probes. A false probe result that throws nothing keeps the same
            // host for the next attempt.
            int attempnum = 1;
            bool answered = false;
            while (true)
            {

                try
                {
                    if (AxlService.Instance.SendAxlTestReq(cucmIp, CUCMAppUser, CUCMAppPassword, timeout))
                    {
                        answered = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug(ex);
                    // Other exception types are logged and swallowed, but they still use up an
                    // attempt.
                    if (ex is AXLAPI.AXLException || ex is UriFormatException)
                    {
                        // A host only moves to the next one when its position matches the attempt
                        // count. Example: primary empty, secondary chosen, and it throws on
                        // attempt 1. It equals neither primary nor attempt 2, so the same host is
                        // retried.
                        if (cucmIp.Equals(primaryCucm) && attempnum == 1)
                        {
                            // If the secondary is null, the next probe returns false without
                            // throwing. The loop then runs out and the method returns null.
                            cucmIp = secondaryCucm;
                        }
                        else if (cucmIp.Equals(secondaryCucm) && attempnum == 2)
                        {
                            cucmIp = tertiaryCucm;
                        }
                        else if (cucmIp.Equals(tertiaryCucm) && attempnum == 3)
                        {
                            string errorMessage = kt.dmx(116057);
                            errorMessage += kt.dmx(115998);
                            errorMessage += kt.dmx(115924);
                            errorMessage += kt.dmx(115850);
                            // Only a failure of the tertiary host on the third attempt raises an
                            // error; other exhausted paths return null.
                            throw new Exception(errorMessage);
                        }
                    }
                }

                // nếu số lần lớn hơn thì thôi ko thử nữa=3 lần
                if (attempnum++ >= 3)
                    break;
            }

            log.Debug(kt.dmx(115356) + version);
            // The host is returned only if a probe succeeded.
            return answered ? cucmIp : null;
        }
        /// <summary>
        /// Hlog In
        /// </summary>
        public void HlogIn(string hlogStatus, string monitoredDevice, string username, string password, string url)
        {

            // change phone status.
            Task.Factory.StartNew(() =>
            {
                // The status decides which suffix the first request carries; both branches use the
                // same command.
                if (hlogStatus.Equals(kt.dmx(130700)))
                {
                    AxlService.Instance.SendAxlRequestVs2(kt.dmx(130572), kt.dmx(130616) + monitoredDevice
                       + kt.dmx(130497), url, username, password);
                }
                else
                {
                    AxlService.Instance.SendAxlRequestVs2(kt.dmx(130572), kt.dmx(130616) + monitoredDevice
                        + kt.dmx(130533), url, username, password);
                }

                // Waits two seconds after the status request before sending the second request, so
                // the two reach the server in that order.
                System.Threading.Thread.Sleep(2000);

                AxlService.Instance.SendAxlRequestVs2(kt.dmx(130440), kt.dmx(129806) + monitoredDevice
                    + kt.dmx(129112), url, username, password);
            });
        }
    }
}
