/*
 * Reports server health by running an external status command and parsing its text output with a
 * regular expression, and checks whether a service is running by searching its status output. Each
 * method creates its own SOProcessExecutor, and the two share only the class logger.
 */
using valranix.Entities.Reporting;
using log4net;
using System.Collections.Generic;
using System;
using System.Reflection;

namespace valranix.Services
{
    public class HealthService
    {
        private static readonly ILog log = LogManager.GetLogger
        (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns six Info entries in a fixed order. When the output does not match, every value
        /// is just "%" because the fields keep their empty initial values.
        /// </summary>
        public List<Info> statusServerMemory()
        {
            string totalSizeGb ="";
            string memory = "";
            string diskUsedSize = "";
            string diskRemainingSize = "";
            string diskUsedPer = "";
            string loadavg = "";

            SOProcessExecutor executor = new SOProcessExecutor();
            string result = executor.execute("getserverstatus", "", true);
            // Expects seven numbers, each preceded by at least one non-digit character. Groups two
            // to seven are read and group one is skipped.
            var regex = new System.Text.RegularExpressions.Regex(@"[^0-9]+([0-9\.]+)[^0-9]+([0-9\.]+)[^0-9]+([0-9\.]+)[^0-9]+([0-9\.]+)[^0-9]+([0-9\.]+)[^0-9]+([0-9\.]+)[^0-9]+([0-9\.]+)");
            var match = regex.Match(result);
            if (match.Success)
            {
                totalSizeGb = match.Groups[2].Value;
                memory = match.Groups[3].Value;
                diskUsedSize = match.Groups[4].Value;
                diskRemainingSize = match.Groups[5].Value;
                diskUsedPer = match.Groups[6].Value;
                loadavg = match.Groups[7].Value;
            }
            else
            {
                log.Error("status server regular fail:" + result);
            }

            var infos = new List<Info>();
            infos.Add(new Info("Memory", memory + "%"));
            infos.Add(new Info("Disk Used Size", diskUsedSize + "%"));
            infos.Add(new Info("Disk Remaining Size", diskRemainingSize + "%"));
            infos.Add(new Info("Disk Used Percent", diskUsedPer + "%"));
            infos.Add(new Info("Average Load", loadavg + "%"));
            infos.Add(new Info("Disk Capacity", totalSizeGb + "%"));
            return infos;
        }

        public Boolean IsTomcatAtBoot() {
            String res = null;

            SOProcessExecutor executor= new SOProcessExecutor();
            log.Debug("cmd: service tomcat status");
            log.Debug("execute() start");

            res = executor.execute("service", "tomcat status", true);

            log.Debug("execute() res: " + res);

            // The second phrase is the form systemctl prints, so either status output style counts
            // as running.
            return res.Contains("is running") || res.Contains("active (running)");//没找到服务
        }



    }
}
