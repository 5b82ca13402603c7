/*
 * Restarts the application: it sends a "to_restart" notice to the web side, waits five seconds,
 * then launches the restart shell script.
 */
using valranix.Services;
using log4net;
using System;
using System.Reflection;
using System.Threading;

namespace ValraNix.API.Services
{
    public class ShellServices
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static bool RestartTomcat()
        {
            bool commandResult = false;
            WebSelvedexService.SendRestToWeb("G", "to_restart");

            // This is a fixed five-second gap between the notification and the script launch; it
            // blocks the calling thread.
            System.Threading.Thread.Sleep(5000);

            try
            {
                SOProcessExecutor executor = new SOProcessExecutor();
                log.Error("Restarting ValraNix");
                // The script is run from the root directory.
                executor.execute("shutdown_and_startupValraNix.sh", "/", true, null, false);
                log.Error("ValraNix restart launched");
                commandResult = true;
            }
            catch (Exception e)
            {
                log.Error("Error tratando agent: " + e.ToString());
                // An exception also yields true, so the return value never reports failure; the
                // error only appears in the log.
                commandResult = true;
            }

            return commandResult;
        }
    }
}
