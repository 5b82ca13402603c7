/*
 * Reports whether a newer release is published, using an XML file whose location comes from the
 * app settings. Get loads that document and reads the release fields and the message through two
 * helpers. Each helper walks a fixed element path and returns an empty string when any step is
 * missing or has no text. Get then compares the XML version with the running assembly's version
 * and sets needsupdate. Any exception is logged, and a wrapped 500 response is returned inside an
 * Ok result.
 */
using log4net;
using System;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using ValraNix.API.Controllers;
using ValraNix.API.Entities;

namespace ValraNix.API.Controllers
{
    [Microsoft.AspNetCore.Mvc.Route("api/updateserver")]

    public class UpdateServerController : BaseController
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [Microsoft.AspNetCore.Mvc.HttpGet]
        public Microsoft.AspNetCore.Mvc.IActionResult Get()
        {
            Microsoft.AspNetCore.Mvc.IActionResult res = null;

            log.Debug("Launched UpdateServerController->Get");
            try
            {
                // A missing or empty setting skips loading the XML entirely.
                string updatexmlpath = ConfigurationManager.AppSettings["updatexmlpath"];
                UpdateServerInfo entity = new UpdateServerInfo();

                if (!string.IsNullOrEmpty(updatexmlpath)) {
                    // XDocument.Load throws if the file cannot be read or parsed, which lands in
                    // the catch block.
                    XDocument xml = XDocument.Load(updatexmlpath);

                    if (xml != null) {

                        entity.timestamp = xmlGetTimestamp(xml, "timestamp");
                        entity.version = string.IsNullOrEmpty(xmlGetTimestamp(xml, "version")) ? "0.0.0.000" : xmlGetTimestamp(xml, "version");
                        entity.releasetype = xmlGetTimestamp(xml, "releasetype");
                        entity.updateurl = xmlGetTimestamp(xml, "url");
                        entity.updatemessage = string.IsNullOrEmpty(xmlGetMessage(xml, "message")) ? "Updates Available" : xmlGetMessage(xml, "message");
                    }
                }

                System.Version compareVersion = Assembly.GetExecutingAssembly().GetName().Version;

                // System.Version needs two to four dot-separated numeric parts, and a malformed
                // value throws.
                System.Version xmlVersion = new System.Version(entity.version);

                int iresult = xmlVersion.CompareTo(compareVersion);

                // Only a strictly newer XML version sets needsupdate, and an equal version leaves
                // it false.
                if(iresult > 0)
                {
                    entity.needsupdate = true;
                    res = Ok(entity);
                }
                else
                {
                    entity.needsupdate = false;
                    res = Ok(entity);
                }

            }
            catch (Exception e)
            {
                log.Error("Error running UpdateServerController->Get" + e.ToString());
                res = Ok(new System.Net.Http.HttpResponseMessage((HttpStatusCode)500));
            }

            return res;
        }

        /// <summary>
        /// Reads the text under updatedata/message/&lt;path&gt;, so Get can substitute a default
        /// through IsNullOrEmpty.
        /// </summary>
        private string xmlGetMessage(XDocument src, string path)
        {
            log.Debug("Launched UpdateServerController->xmlGetMessage");
            if (src != null)
            {
                if (src.Element("updatedata") != null) { 
                    if (src.Element("updatedata").Element("message") != null) { 
                        if (src.Element("updatedata").Element("message").Element(path) != null)
                        {
                            if (!string.IsNullOrEmpty(src.Element("updatedata").Element("message").Element(path).Value)) { 
                                return src.Element("updatedata").Element("message").Element(path).Value;
                            }

                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads release/timestamp/&lt;path&gt;. Version, releasetype and url are all children of
        /// the timestamp element.
        /// </summary>
        private string xmlGetTimestamp(XDocument src, string path)
        {
            log.Debug("Launched UpdateServerController->xmlGetTimestamp");
            if (src != null)
            {
                if (src.Element("release") != null)
                {
                    if (src.Element("release").Element("timestamp") != null)
                    {
                        if (src.Element("release").Element("timestamp").Element(path) != null)
                        {
                            if (!string.IsNullOrEmpty(src.Element("release").Element("timestamp").Element(path).Value))
                            {
                                return src.Element("release").Element("timestamp").Element(path).Value;
                            }

                        }
                    }
                }
            }

            return string.Empty;
        }

    }
}
