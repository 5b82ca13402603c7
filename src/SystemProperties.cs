using System;
using System.Configuration;
using System.IO;

namespace ValraNix.API
{
    /// <summary>
    /// Process-wide properties: the application data folder (log4net.xml under log/backup, ...) and the time the
    /// server was initialised (tokens made before it are stale for pending screening tasks).
    /// </summary>
    public static class SystemProperties
    {
        // App.config appSettings key of the application data folder.
        public const string APP_DATA_DIRECTORY_SETTING = "AppDataDirectory";

        private static readonly DateTime _initializedTime;
        private static readonly string _appDataDirectory;

        // An explicit static constructor makes the initialisation happen at the first use of the class.
        static SystemProperties()
        {
            // DateTime.Now is local time, so anything compared with InitializedTime must be local
            // too.
            _initializedTime = DateTime.Now;
            // Only ConfigurationErrorsException is caught while reading the setting. Any exception
            // escaping here makes every later use of the class throw TypeInitializationException.
            _appDataDirectory = ReadAppDataDirectory();
        }

        /// <summary>Application data folder: the AppDataDirectory setting, else AppData under the app base folder.</summary>
        public static string AppDataDirectory
        {
            get { return _appDataDirectory; }
        }

        /// <summary>Local time of the first use of this class, i.e. of the server start.</summary>
        public static DateTime InitializedTime
        {
            get { return _initializedTime; }
        }

        private static string ReadAppDataDirectory()
        {
            string configured = null;

            try
            {
                configured = ConfigurationManager.AppSettings[APP_DATA_DIRECTORY_SETTING];
            }
            catch (ConfigurationErrorsException)
            {
                // An unreadable App.config leaves the default folder.
                configured = null;
            }

            if (string.IsNullOrWhiteSpace(configured))
            {
                return Path.Combine(AppContext.BaseDirectory, "AppData");
            }

            configured = configured.Trim();

            if (!Path.IsPathRooted(configured))
            {
                // A relative setting is taken from the app base folder, not the working directory:
                // "data" becomes {base}/data.
                configured = Path.Combine(AppContext.BaseDirectory, configured);
            }

            // Resolves ".." segments and drops a trailing separator, so "data/" and "data" give
            // the same path.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured));
        }
    }
}
