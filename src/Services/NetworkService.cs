using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Net.Sockets;
using System.IO;

using log4net;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Verifica a conectividade da rede do cliente pra internet e acesso aos repositórios.
    /// </summary>
    public class NetworkService
    {
        /// <summary>
        /// Status codes index STATUS_NAMES, so each constant's value must equal its name's position
        /// in this array.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        public static readonly string[] STATUS_NAMES = new string[]
                                            {
                                                "NET_INACTIVE",
                                                "NET_ACTIVE",
                                                "INTERNET_ACTIVE",
                                                "INTERNET_INACTIVE",
                                                "URL_ACCESS",
                                                "URL_NO_ACCESS",
                                            };
        /// <summary>
        /// Se a internet está desativada               0
        /// </summary>
        public const int STATUS_NET_INACTIVE = 0;
        /// <summary>
        /// Se a internet está ativada                  1
        /// </summary>
        public const int STATUS_NET_ACTIVE = 1;
        /// <summary>
        /// Se a internet está ativada com rota funcional para a internet    2
        /// </summary>
        public const int STATUS_NET_INTERNET_ACTIVE = 2;
        /// <summary>
        /// Se a internet está ativada sem rota para a internet    3
        /// </summary>
        public const int STATUS_NET_INTERNET_INACTIVE = 3;
        /// <summary>
        /// Se a url está disponível                    4
        /// </summary>
        public const int STATUS_NET_URL_ACCESS = 4;
        /// <summary>
        /// Se a url está indisponível &lt;br&gt;
        /// Geralmente quando essa opção é setada, a internet está disponível, mas este link não. &lt;br&gt;
        /// Checa-se a flag INTERNET_ACTIVE antes pra confirmar a conectividade da rede.  5
        /// </summary>
        public const int STATUS_NET_URL_NO_ACCESS = 5;

        private static int GetNetworkStatus()
        {
            var result = STATUS_NET_INACTIVE;

            // Runs at most once because of the break; it acts as an if.
            while (NetworkInterface.GetIsNetworkAvailable())
            {
                result = STATUS_NET_ACTIVE;
                break;
            }
            return result;
        }
        private static int GetInternetStatus()
        {
            return GetInternetStatus("http://www.google.com");
        }
        /// <summary>
        /// The URL must be absolute: a malformed one throws from the Uri constructor outside the
        /// try and reaches the caller.
        /// </summary>
        private static int GetInternetStatus(string _url)
        {
            var result = STATUS_NET_INTERNET_INACTIVE;
            var uri = new Uri(_url);
            var request = WebRequest.Create(uri);
            try
            {
                // Any exception here, including timeouts and HTTP error statuses raised as
                // WebException, counts as no route.
                var response = request.GetResponse();
                result = STATUS_NET_INTERNET_ACTIVE;

                response.Close();
            }
            catch (Exception)
            {
                result = STATUS_NET_INTERNET_INACTIVE;
            }
            request = null;
            return result;
        }
        public static bool IsUrlStatus(String url)
        {
            // Reuses the internet-active code to mean the URL answered.
            return GetInternetStatus(url) == STATUS_NET_INTERNET_ACTIVE;
        }

        public static bool IsInternetActive()
        {
            return GetInternetStatus() == STATUS_NET_INTERNET_ACTIVE;
        }

        public static bool IsNetworkActive()
        {
            return GetNetworkStatus() == STATUS_NET_ACTIVE;
        }
        /// <summary>
        /// Verifica o tipo de conexão de internet
        /// </summary>
        public static bool IsInternetConnection()
        {
            int status = STATUS_NET_INACTIVE;
            // Runs at most once. The local interface check comes first so no HTTP request is sent
            // when no network is up.
            while (IsNetworkActive())
            {
                if (!IsInternetActive())
                {
                    status = STATUS_NET_INTERNET_INACTIVE;
                    break;
                }

                status = STATUS_NET_INTERNET_ACTIVE;
                break;
            }
            return status == STATUS_NET_INTERNET_ACTIVE;
        }

        public static bool IsAccessToRepository(String url)
        {
            return IsAccessToRepository(url, false);
        }
        public static bool IsAccessToRepository(String url, bool isInternet)
        {
            int status = STATUS_NET_INACTIVE;
            // Runs once. Each break stops at the first failed check, so later and costlier HTTP
            // probes are skipped.
            while (true)
            {
                // With isInternet set, only the URL is probed and the network and internet checks
                // are skipped.
                if (isInternet)
                {
                    status = IsUrlStatus(url) ? STATUS_NET_URL_ACCESS : STATUS_NET_URL_NO_ACCESS;
                    break;
                }

                if (!IsNetworkActive())
                {
                    status = STATUS_NET_INACTIVE;
                    break;
                }

                // The full path can send two requests: the default internet probe, then the
                // repository URL.
                if (!IsInternetActive())
                {
                    status = STATUS_NET_INTERNET_INACTIVE;
                    break;
                }

                if (!IsUrlStatus(url))
                {
                    status = STATUS_NET_URL_NO_ACCESS;
                    break;
                }

                status = STATUS_NET_URL_ACCESS;
                break;
            }
            // Status is always 0 to 5 here, so the array lookup stays in range.
            logger.Info("{IsAccessToRepository} " + url + " - " + STATUS_NAMES[status]);
            return status == STATUS_NET_URL_ACCESS;
        }

    }
}
