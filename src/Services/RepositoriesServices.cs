/*
 * Checks whether configured repositories can be reached and logs the outcome of each check. The
 * JTAPI check tests one URL directly. The Mirovik and Mongo checks each read a directory path from
 * app settings and pass it to IsAccessToMirovik. That method scans every .properties file in the
 * directory, tests the vault URI found in each file, and turns the combined per-file results into
 * a single bool.
 */
using valranix.Services.security;
using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace ValraNix.API.Services
{
    public class RepositoriesServices
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Delegates the reachability test to NetworkService and returns its result unchanged; a
        /// false result is only logged.
        /// </summary>
        public static bool IsAccessToJTAPI(string url)
        {
            bool isAccess = NetworkService.IsAccessToRepository(url);
            if (isAccess != true)
            {
                log.Error("Error in settings, Please check JTAPI value " + url + " into valranix.properties file.");
            }
            return isAccess;
        }
        public static bool IsAccessToMirovikRepositories()
        {
            // The setting is used as a directory path to scan, not as a URL; no vault host is
            // passed, so any "VAULT" text in the files is left as it is.
            string vaultUrl = ConfigurationManager.AppSettings["mirovik.vault.url"];
            return IsAccessToMirovik(vaultUrl, "Mirovik Vault");
        }
        public static bool IsAccessToMongoRepositories()
        {
            string url = ConfigurationManager.AppSettings["historical-data-service.url"];
            // This value is passed as vaultHost, so it replaces the "VAULT" placeholder in each
            // file's vault.rest.uri before that URI is tested.
            string ematestcenter = ConfigurationManager.AppSettings["ematestcenter.url"];
            return IsAccessToMirovik(url, "Historical DB", ematestcenter);
        }
        /// <summary>
        /// Returns true only when at least one file had a vault.rest.uri and every one of those
        /// URIs was reachable.
        /// </summary>
        private static bool IsAccessToMirovik(string url, string repositoryName, string vaultHost = null)
        {
            bool result = false;
            // Acts as an accumulator: "No" is appended for each reachable vault URI and "Error"
            // for each unreachable one.
            string vaultCheckResults = "";
            // If the directory is missing, the scan is skipped and the accumulator stays empty.
            if (Directory.Exists(url))
            {
                // A single PropertyFileService is reloaded for each file, so the values below
                // always come from the current file.
                PropertyFileService propertyFile = new PropertyFileService();
                // Internet connectivity is checked once and reused for every repository test in
                // the loop.
                bool internetConnection = NetworkService.IsInternetConnection();
                foreach (var fileName in Directory.EnumerateFiles(url, "*.properties"))
                {
                    propertyFile.reload(fileName);
                    string envProxy = propertyFile.get("env.proxy");
                    string mirovikVault = propertyFile.get("vault.rest.uri");
                    string ematestcenterUrl = propertyFile.get("ematestcenter.url");

                    // Files without vault.rest.uri add nothing to the accumulator.
                    if (mirovikVault != null)
                    {
                        if (vaultHost != null)
                        {
                            mirovikVault = mirovikVault.Replace("VAULT", vaultHost);
                        }
                        bool isAccess = NetworkService.IsAccessToRepository(mirovikVault, internetConnection);
                        if (isAccess != true)
                        {
                            log.Error("Error accessing it from Configuration File:"+ fileName +" , Value of mirovik.vault.url: " +mirovikVault+ " Please check...");
                            vaultCheckResults = vaultCheckResults + "Error";
                        }
                        else
                        {
                            vaultCheckResults = vaultCheckResults + "No";
                        }

                    }
                    if (ematestcenterUrl != null)
                    {
                        // The proxy is tested only when ematestcenter.url holds the literal
                        // "valranix.properties". Its result is only logged and never affects the
                        // return value.
                        if ("valranix.properties".Equals(ematestcenterUrl))
                        {
                            if (envProxy != null)
                            {
                                bool isAccess = NetworkService.IsAccessToRepository(envProxy, internetConnection);
                                if (isAccess != true)
                                {
                                    log.Error("Error accessing it from Configuration File:" + fileName + " ,Value of ematestcenter.url:" + envProxy + " Please check...");
                                }
                            }
                        }
                    }


                }
            }

            // Example: two files giving "NoNo" return true, while "NoError" returns false. An
            // empty accumulator (no directory, or no vault URIs) logs the "accessible" message but
            // still returns false.
            if ("".Equals(vaultCheckResults))
            {
                log.Info(repositoryName + " is accessible through file: " + url);
            }
            else if (vaultCheckResults.Contains("Error"))
            {
                log.Info("There is no access to " + repositoryName + ", please check the configuration.");
            }
            else
            {
                log.Info("Access to " + repositoryName + " is correct.");
                result = true;
            }

            return result;
        }
    }
}
