/*
 * Exposes HTTP endpoints that read and change the logging levels of two components and collect
 * server diagnostics. One component's level lives in a log4net XML file, which is edited in place.
 * The other's level is read and set by sending one-line XML requests to a local socket on port
 * 6789. Each component is handled only when its config path app setting is non-empty.
 * CollectServerInfo runs a batch file and executable whose output directory GetServerInfoLink
 * later reads.
 */
using log4net;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using System.Xml.Linq;
using System.Configuration;
using System;
using System.Security;
using valranix.Services;
using ValraNix.API.Services;

namespace ValraNix.API.Controllers
{
    public class LogsController : BaseController
    {
        /// <summary>
        /// One logger for the class, named after LogsController.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Expects "desktopLevel-serverLevel", e.g. "DEBUG-INFO" sends DEBUG to the XML file and
        /// INFO to the socket. Any exception while loading, saving or sending becomes a 400.
        /// </summary>
        [Route("api/logs/level/{level}")]
        [HttpPost]
        public IActionResult SetLogLevel(string level)
        {
            XDocument xDoc = null;
            string selvedexDesktopConfigFilePath = ConfigurationManager.AppSettings["SelvedexDesktopConfigFilePath"];
            string soServerConfigFilePath = ConfigurationManager.AppSettings["SOServerConfigFilePath"];

            if (string.IsNullOrEmpty(level))
            {
                return BadRequest("Exception setting log file level");
            }

            // Only the first two parts are used, so "DEBUG-INFO-X" sets DEBUG and INFO.
            string[] levels = level.Split('-');
            string selvedexDesktopLevel = levels[0];
            string soServerLevel = levels[1];

            try
            {
                log.Debug("SoServerConfigFilePath" + selvedexDesktopConfigFilePath);

                if (!string.IsNullOrEmpty(selvedexDesktopConfigFilePath))
                {
                    // Load throws if the file is missing or not valid XML, and the catch below
                    // turns that into a 400.
                    xDoc = XDocument.Load(selvedexDesktopConfigFilePath);

                    log.Debug("SELVEDEX Desktop config xml document has been loaded");

                    if (xDoc != null)
                    {
                        SetSelvedexDesktopLogFileLevel(xDoc, selvedexDesktopLevel);
                        // Saving to the same path replaces the file, so the new level is only on
                        // disk after this line.
                        xDoc.Save(selvedexDesktopConfigFilePath);
                    }
                }

                // This path is only tested for presence, and the level goes over the socket rather
                // than into the file.
                if (!string.IsNullOrEmpty(soServerConfigFilePath))
                {
                    SetSOServerLogLevel(soServerLevel);
                }
            }
            catch (Exception ex)
            {
                log.Error($"Exception setting log file level: {level} + {ex.ToString()}");
                return BadRequest("Exception setting log file level");
            }

            return Ok();
        }

        [Route("api/logs/level")]
        [HttpGet]
        public IActionResult GetLogLevel()
        {
            // Empty defaults leave a skipped component's half blank in the joined reply.
            string selvedexDesktopLogLevel = "";
            string soServerLogLevel = "";
            string selvedexDesktopConfigFilePath = ConfigurationManager.AppSettings["SelvedexDesktopConfigFilePath"];
            string soServerConfigFilePath = ConfigurationManager.AppSettings["SOServerConfigFilePath"];

            try
            {
                if (!string.IsNullOrEmpty(selvedexDesktopConfigFilePath))
                {
                    XDocument xDoc = XDocument.Load(selvedexDesktopConfigFilePath);

                    if (xDoc != null)
                    {
                        selvedexDesktopLogLevel = GetSelvedexDesktopLogFileLevel(xDoc);
                    }
                }

                if (!string.IsNullOrEmpty(soServerConfigFilePath))
                {
                    soServerLogLevel = GetSOServerLogLevel();
                }
            }
            catch (Exception ex)
            {
                log.Error($"Exception getting log file level: {ex.ToString()}");
                return BadRequest("Exception getting log file level");
            }

            // Trim strips surrounding whitespace but not the dash. A desktop level of "INFO" with
            // no server path returns "INFO-".
            return Ok((selvedexDesktopLogLevel + "-" + soServerLogLevel).Trim());
        }


        [Route("api/logs/collectServerInfo")]
        [HttpPost]
        public IActionResult CollectServerInfo()
        {
            try
            {
                // The batch file path and the executable name are both passed to
                // SOProcessExecutor.execute.
                string stopSoServicesCommand = @"c:\SP\ValraNix\Setup and Configuration\ckillSO.bat";
                string collectServerInfoCommand = "prgrpacohclt.exe";

                SOProcessExecutor commandExecutor = new SOProcessExecutor();

                log.Debug("Collecting server log info by shell command:" + stopSoServicesCommand + "," + collectServerInfoCommand);

                string result = commandExecutor.execute(stopSoServicesCommand, collectServerInfoCommand, false, null, false);
                string serverInfoDir = @"C:\Windows\Temp\ACOHClient";

                // This directory is the one GetServerInfoLink lists. It is passed to
                // BackupService.ScheduleClean along with 120000.
                BackupService.ScheduleClean(null, serverInfoDir, 120000);

                return Ok();

            }
            catch (Exception ex)
            {
                log.Error("Exception searching log file name");
                return BadRequest("Exception searching log file name");
            }
        }

        [Route("api/logs/getServerInfoLink")]
        [HttpGet]
        public IActionResult GetServerInfoLink()
        {
            try
            {
                string serverInfoDir = @"C:\Windows\Temp\ACOHClient";
                // This text is returned with a 200 when the directory is absent or empty, so
                // callers cannot tell that case apart by status code.
                string serverInfoFileName = "Exception searching log file name";

                if (Directory.Exists(serverInfoDir))
                {
                    // Find the files in the directory.
                    var fileNames = Directory.GetFiles(serverInfoDir)
                                      .Select(fn => Path.GetFileName(fn));

                    // Take the first file.
                    foreach (var file in fileNames)
                    {
                        // Directory.GetFiles does not guarantee an order, so with several files
                        // the name returned is not fixed.
                        serverInfoFileName = file;
                        break;
                    }
                }

                return Ok(serverInfoFileName);
            }
            catch (Exception ex)
            {
                log.Error("Exception searching log file name");
                return BadRequest("Exception searching log file name");
            }
        }



        /// <summary>
        /// Element on an XDocument only matches the root, so &lt;log4net&gt; must be the root
        /// element. Returns "" when any element on the path is missing or the value attribute is
        /// empty.
        /// </summary>
        private string GetSelvedexDesktopLogFileLevel(XDocument xDoc)
        {
            log.Debug("Searching for log file file level");

            if (xDoc.Element("log4net") != null &&
                xDoc.Element("log4net").Element("root") != null &&
                xDoc.Element("log4net").Element("root").Element("level") != null)
            {
                if (!string.IsNullOrEmpty(xDoc.Element("log4net").Element("root").Element("level").Attribute("value").Value))
                {
                    return xDoc.Element("log4net").Element("root").Element("level").Attribute("value").Value;
                }
            }

            return "";
        }

        /// <summary>
        /// Only overwrites an existing non-empty value and never creates elements. If the path is
        /// absent, the document is unchanged, yet SetLogLevel still saves it and returns 200.
        /// </summary>
        private void SetSelvedexDesktopLogFileLevel(XDocument xDoc, string level)
        {
            log.Debug("Searching for log file file level");

            if (xDoc.Element("log4net") != null &&
                xDoc.Element("log4net").Element("root") != null &&
                xDoc.Element("log4net").Element("root").Element("level") != null)
            {
                if (!string.IsNullOrEmpty(xDoc.Element("log4net").Element("root").Element("level").Attribute("value").Value))
                {
                    xDoc.Element("log4net").Element("root").Element("level").Attribute("value").SetValue(level);
                }
            }
        }

        /// <summary>
        /// Sends one newline-terminated request to the local server and returns its reply string
        /// unparsed.
        /// </summary>
        private string GetSOServerLogLevel()
        {
            string command = "<ConfigServerRQ request=\"GetConfigInfoRQ\" param=\"GetLogInfoRQ\"/>";
            return ConsoleServerClient.SocketSendReceive("127.0.0.1", 6789, command + "\n");
        }

        private void SetSOServerLogLevel(string level)
        {
            // SecurityElement.Escape turns characters such as quotes and angle brackets into XML
            // entities, so a"b is sent as a&quot;b and cannot end the attribute early.
            string command = "<ConfigServerRQ request=\"SetConfigInfoRQ\" param=\"SetLogInfoRQ\" level=\"" + SecurityElement.Escape(level) + "\" />";
            ConsoleServerClient.SocketSendReceive("127.0.0.1", 6789, command + "\n");
        }
    }
}
