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
            string vlt = ConfigurationManager.AppSettings["mirovik.vault.url"];
            return IsAccessToMirovik(vlt, "Mirovik Vault");
        }
        public static bool IsAccessToMongoRepositories()
        {
            string url = ConfigurationManager.AppSettings["historical-data-service.url"];
            string ematestcenter = ConfigurationManager.AppSettings["ematestcenter.url"];
            return IsAccessToMirovik(url, "Historical DB", ematestcenter);
        }
        private static bool IsAccessToMirovik(string url, string value, string value2 = null)
        {
            bool result = false;
            string pfsValue = "";
            if (Directory.Exists(url))
            {
                PropertyFileService pfs = new PropertyFileService();
                bool internetConnection = NetworkService.IsInternetConnection();
                foreach (var fileName in Directory.EnumerateFiles(url, "*.properties"))
                {
                    pfs.reload(fileName);
                    string envProxy = pfs.get("env.proxy");
                    string mirovikVault = pfs.get("vault.rest.uri");
                    string ematestcenterUrl = pfs.get("ematestcenter.url");

                    if (mirovikVault != null)
                    {
                        if (value2 != null)
                        {
                            mirovikVault = mirovikVault.Replace("VAULT", value2);
                        }
                        bool isAccess = NetworkService.IsAccessToRepository(mirovikVault, internetConnection);
                        if (isAccess != true)
                        {
                            log.Error("Error accessing it from Configuration File:"+ fileName +" , Value of mirovik.vault.url: " +mirovikVault+ " Please check...");
                            pfsValue = pfsValue + "Error";
                        }
                        else
                        {
                            pfsValue = pfsValue + "No";
                        }

                    }
                    if (ematestcenterUrl != null)
                    {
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

            if ("".Equals(pfsValue))
            {
                log.Info(value + " is accessible through file: " + url);
            }
            else if (pfsValue.Contains("Error"))
            {
                log.Info("There is no access to " + value + ", please check the configuration.");
            }
            else
            {
                log.Info("Access to " + value + " is correct.");
                result = true;
            }

            return result;
        }
    }
}
