using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using log4net;
using mirovik.license.client;
using mirovik.license.core.data;
using valranix.Utils;
using ValraNix.API.Entities;
using ValraNix.API.Models;

namespace ValraNix.API.Services
{
    /// <summary>
    /// The server's licence: the hardware id of this machine, the imported licence file, the requests to the
    /// licence server and the licence checks, features and values the rest of the program asks for.
    /// Every licence decision is the licence SDK client's; nothing counts as licensed unless it says so.
    /// </summary>
    public class LicenseService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // App.config appSettings keys.
        public const string LICENSE_SERVER_URL_SETTING = "LicenseServerUrl";
        public const string UPLOADED_LICENSE_DIR_SETTING = "UploadedLicFileDir";

        // Name of the imported licence file in the UploadedLicFileDir folder (the one LicenseController writes).
        public const string LICENSE_FILE_NAME = "license.fl";

        // Keys of the licence values that GetLicenseInformation shows.
        private const string VALUE_NAME = "name";
        private const string VALUE_DESCRIPTION = "description";
        private const string VALUE_PERSON_LICENSED = "personLicensed";
        private const string VALUE_VOLUME_LICENSE_KEY = "volumeLicenseKey";
        private const string VALUE_EXPIRATION_DAYS = "expirationDays";
        private const string VALUE_EXPIRATION_DAYS_CURRENT = "expirationDaysCurrent";

        // Keys of the purchaser in License.LicenseInformation (the licence form of the console).
        private const string PURCHASER_FIRST_NAME = "purchaserFirstName";
        private const string PURCHASER_LAST_NAME = "purchaserLastName";
        private const string PURCHASER_EMAIL = "purchaserEmail";
        private const string PURCHASER_COMPANY = "purchaserCompany";

        // Purchaser and volume licence key the periodic licence synchronisation asks the server to renew
        // (filled by GetLicenseInfo and by a granted ProcessLicenseRequest).
        public static string firstName;
        public static string lastName;
        public static string email;
        public static string organization;
        public static string licenseKey;

        private static readonly object instanceLock = new object();
        private static LicenseService _instance;

        private readonly object hardwareIdLock = new object();
        private string _hardwareId;
        private readonly LicenseClient _client;

        /// <summary>A licence, trial or volume, asked of the licence server for its purchaser.</summary>
        public class LicenseRequest
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public string Organization { get; set; }
        }

        private LicenseService()
        {
            string serverUrl = ReadSetting(LICENSE_SERVER_URL_SETTING);

            _client = new LicenseClient(serverUrl, GetHardwareID());

            log.Info("Licence client created, licence server: " + (serverUrl ?? "(not set)") +
                     ", licence file: " + ImportedLicenseFilePath());
        }

        public static LicenseService Current()
        {
            lock (instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new LicenseService();
                }

                return _instance;
            }
        }

        #region Checks

        /// <summary>Status of the installed licence.</summary>
        public LicenseStatus LicenseCheck()
        {
            try
            {
                return _client.Check();
            }
            catch (Exception e)
            {
                log.Error("Licence check failed: " + e.Message);
                return LicenseStatus.NOT_LICENSED;
            }
        }

        /// <summary>
        /// The licence server's verdict on the licensed configuration (customers, tenant credits). When the server
        /// gives none that is known, the configuration counts as not covered by a licence.
        /// </summary>
        public LicenseCheckStates LicenseCheckCodeRetrieveByServer()
        {
            string code = null;

            try
            {
                code = _client.RetrieveCheckCode();

                LicenseCheckStates state;

                if (!string.IsNullOrWhiteSpace(code) &&
                    Enum.TryParse(code.Trim(), true, out state) &&
                    Enum.IsDefined(typeof(LicenseCheckStates), state))
                {
                    return state;
                }
            }
            catch (Exception e)
            {
                log.Error("Licence check code could not be retrieved: " + e.Message);
            }

            log.Debug("No known licence check code from the licence server (" + (code ?? "none") + ")");

            return LicenseCheckStates.ERR_TOTAL_CUSTOMERS;
        }

        /// <summary>Value of a licence key; null when nothing is licensed or the licence has no such key.</summary>
        public string GetValueFor(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            try
            {
                if (!LicenseStatus.Success.Equals(LicenseCheck()))
                {
                    log.Debug("Licence value '" + key + "' asked while not licensed");
                    return null;
                }

                return _client.GetValue(key);
            }
            catch (Exception e)
            {
                log.Error("Licence value '" + key + "' could not be read: " + e.Message);
                return null;
            }
        }

        /// <summary>Whether a feature is on in a valid licence.</summary>
        public bool isFeatureEnabled(string featureName)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                return false;
            }

            try
            {
                return LicenseStatus.Success.Equals(LicenseCheck()) && _client.IsFeatureEnabled(featureName);
            }
            catch (Exception e)
            {
                log.Error("Licence feature '" + featureName + "' could not be read: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Start-up check: imports the licence file left by an earlier upload or request, then checks the licence.
        /// Never throws (it runs in an async void method at start).
        /// </summary>
        public LicenseStatus ValidateLicense()
        {
            try
            {
                string path = ImportedLicenseFilePath();
                LicenseStatus status;

                if (File.Exists(path))
                {
                    status = ImportLicense(path);
                }
                else
                {
                    log.Info("No licence file imported yet (" + path + ")");
                    status = LicenseCheck();
                }

                log.Info("Licence at start: " + EnumUtils.GetDescription(status) +
                         ", configuration: " + EnumUtils.GetDescription(LicenseCheckCodeRetrieveByServer()));

                return status;
            }
            catch (Exception e)
            {
                log.Error("Licence validation at start failed: " + e);
                return LicenseStatus.NOT_LICENSED;
            }
        }

        /// <summary>Imports the licence file at path into the licence client.</summary>
        public LicenseStatus ImportLicense(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                log.Warn("Licence file not found: " + path);
                return LicenseStatus.LICENSE_FILE_NOT_FOUND;
            }

            try
            {
                byte[] content = File.ReadAllBytes(path);

                if (content.Length == 0)
                {
                    log.Warn("Licence file is empty: " + path);
                    return LicenseStatus.LICENSE_FILE_NOT_FOUND;
                }

                LicenseStatus status = _client.Import(content);

                log.Info("Licence file " + path + " imported (" + content.Length + " bytes): " +
                         EnumUtils.GetDescription(status));

                return status;
            }
            catch (IOException e)
            {
                log.Error("Licence file could not be read: " + path + ": " + e.Message);
                return LicenseStatus.LICENSE_FILE_NOT_FOUND;
            }
            catch (UnauthorizedAccessException e)
            {
                log.Error("Licence file could not be read: " + path + ": " + e.Message);
                return LicenseStatus.LICENSE_FILE_NOT_FOUND;
            }
            catch (Exception e)
            {
                log.Error("Licence file could not be imported: " + path + ": " + e.Message);
                return LicenseStatus.NOT_LICENSED;
            }
        }

        #endregion

        #region Licence server

        /// <summary>Whether the licence server answers.</summary>
        public async Task<bool> CheckForPingConnectionAsync()
        {
            try
            {
                bool reachable = await _client.PingAsync().ConfigureAwait(false);

                log.Debug("Licence server " + (_client.ServerUrl ?? "(not set)") +
                          (reachable ? " reachable" : " not reachable"));

                return reachable;
            }
            catch (Exception e)
            {
                log.Error("Licence server ping failed: " + e.Message);
                return false;
            }
        }

        /// <summary>Reports the agents (tenant credits) in use to the licence server.</summary>
        public LicenseStatus RunLicenseSynchronization(int usedAgents)
        {
            if (usedAgents < 0)
            {
                log.Warn("Negative agent count " + usedAgents + " reported as 0");
                usedAgents = 0;
            }

            try
            {
                LicenseStatus status = _client.Synchronize(usedAgents);

                log.Info("Licence synchronisation with " + usedAgents + " agents: " + EnumUtils.GetDescription(status));

                return status;
            }
            catch (Exception e)
            {
                log.Error("Licence synchronisation failed: " + e.Message);
                return LicenseStatus.NOT_LICENSED;
            }
        }

        /// <summary>
        /// Fills the purchaser and volume licence key used by the licence synchronisation from the newest licence
        /// record (the licence form of the console). Returns whether a record was found.
        /// </summary>
        public bool GetLicenseInfo()
        {
            try
            {
                IList<License> licenses = LicenseModel.GetInstance().GetLicense();
                License newest = licenses == null ? null : licenses.LastOrDefault();

                if (newest == null)
                {
                    log.Debug("No licence record stored");
                    return false;
                }

                Dictionary<string, string> info = newest.LicenseInformation ?? new Dictionary<string, string>();

                firstName = ValueOf(info, PURCHASER_FIRST_NAME);
                lastName = ValueOf(info, PURCHASER_LAST_NAME);
                email = ValueOf(info, PURCHASER_EMAIL);
                organization = ValueOf(info, PURCHASER_COMPANY);
                licenseKey = newest.VolumeLicenseKey;

                log.Debug("Licence record " + newest.Id + " read for the licence synchronisation");

                return true;
            }
            catch (Exception e)
            {
                log.Error("Licence record could not be read: " + e.Message);
                return false;
            }
        }

        /// <summary>Asks the licence server for a volume licence for this machine and imports it when granted.</summary>
        public async Task<LicenseStatus> GenerateVolumeLicenseAsync(string volumeLicenseKey, LicenseRequest request)
        {
            if (string.IsNullOrWhiteSpace(volumeLicenseKey))
            {
                log.Warn("Volume licence request without a volume licence key");
                return LicenseStatus.NOT_LICENSED;
            }

            try
            {
                LicenseServerRequest serverRequest = BuildServerRequest(volumeLicenseKey, request);
                LicenseServerResponse response = await _client.RequestVolumeLicenseAsync(serverRequest).ConfigureAwait(false);

                return InstallGrantedLicense("volume", response);
            }
            catch (Exception e)
            {
                log.Error("Volume licence request failed: " + e.Message);
                return LicenseStatus.NOT_LICENSED;
            }
        }

        /// <summary>Asks the licence server for a trial licence for this machine and imports it when granted.</summary>
        public async Task<LicenseStatus> GetTrialLicenseAsync(LicenseRequest request)
        {
            try
            {
                LicenseServerRequest serverRequest = BuildServerRequest(null, request);
                LicenseServerResponse response = await _client.RequestTrialLicenseAsync(serverRequest).ConfigureAwait(false);

                return InstallGrantedLicense("trial", response);
            }
            catch (Exception e)
            {
                log.Error("Trial licence request failed: " + e.Message);
                return LicenseStatus.NOT_LICENSED;
            }
        }

        /// <summary>
        /// New or extended licence asked from the console: requests the volume licence and, when granted, keeps
        /// the purchaser and key for the periodic licence synchronisation.
        /// </summary>
        public async Task<LicenseStatus> ProcessLicenseRequest(string volumeLicenseKey, LicenseRequest request)
        {
            LicenseRequest purchaser = request ?? new LicenseRequest();
            LicenseStatus status = await GenerateVolumeLicenseAsync(volumeLicenseKey, purchaser).ConfigureAwait(false);

            if (LicenseStatus.Success.Equals(status))
            {
                firstName = purchaser.FirstName;
                lastName = purchaser.LastName;
                email = purchaser.Email;
                organization = purchaser.Organization;
                licenseKey = volumeLicenseKey;
            }

            return status;
        }

        #endregion

        #region Information

        /// <summary>
        /// The licence as the console shows it: this machine's hardware id and, for a valid licence, its details.
        /// </summary>
        public License GetLicenseInformation()
        {
            License license = new License();
            license.Hid = GetHardwareID();
            license.LicenseInformation = new Dictionary<string, string>();

            try
            {
                if (LicenseStatus.Success.Equals(LicenseCheck()))
                {
                    IDictionary<string, string> info = _client.GetLicenseInformation();

                    if (info != null)
                    {
                        foreach (KeyValuePair<string, string> pair in info)
                        {
                            license.LicenseInformation[pair.Key] = pair.Value;
                        }
                    }

                    license.Name = _client.GetValue(VALUE_NAME);
                    license.Description = _client.GetValue(VALUE_DESCRIPTION);
                    license.PersonLicensed = _client.GetValue(VALUE_PERSON_LICENSED);
                    license.VolumeLicenseKey = _client.GetValue(VALUE_VOLUME_LICENSE_KEY);
                    license.ExpirationDays = ParseInt(_client.GetValue(VALUE_EXPIRATION_DAYS));
                    license.ExpirationDaysCurrent = ParseInt(_client.GetValue(VALUE_EXPIRATION_DAYS_CURRENT));
                }
            }
            catch (Exception e)
            {
                log.Error("Licence information could not be read: " + e.Message);
            }

            return license;
        }

        /// <summary>
        /// Hardware id of this machine: a hash of its machine id (or, lacking one, its first active network
        /// adapter's MAC address) and its host name, as XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
        /// </summary>
        public string GetHardwareID()
        {
            lock (hardwareIdLock)
            {
                if (_hardwareId == null)
                {
                    _hardwareId = ComputeHardwareId();
                }

                return _hardwareId;
            }
        }

        #endregion

        #region Helpers

        private static string ComputeHardwareId()
        {
            List<string> parts = new List<string>();

            string machineId = ReadMachineId();

            if (!string.IsNullOrEmpty(machineId))
            {
                parts.Add(machineId);
            }
            else
            {
                string mac = ReadMacAddress();

                if (!string.IsNullOrEmpty(mac))
                {
                    parts.Add(mac);
                }
            }

            parts.Add(Environment.MachineName ?? "");

            byte[] hash;

            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parts)));
            }

            StringBuilder id = new StringBuilder();

            for (int i = 0; i < 16; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    id.Append('-');
                }

                id.Append(hash[i].ToString("X2"));
            }

            return id.ToString();
        }

        private static string ReadMachineId()
        {
            string[] files = { "/etc/machine-id", "/var/lib/dbus/machine-id" };

            foreach (string file in files)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        string content = File.ReadAllText(file).Trim();

                        if (content.Length > 0)
                        {
                            return content;
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Machine id not readable from " + file + ": " + e.Message);
                }
            }

            return null;
        }

        private static string ReadMacAddress()
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        adapter.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    byte[] address = adapter.GetPhysicalAddress().GetAddressBytes();

                    if (address.Length > 0 && address.Any(b => b != 0))
                    {
                        return BitConverter.ToString(address);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Network adapters not readable: " + e.Message);
            }

            return null;
        }

        private LicenseServerRequest BuildServerRequest(string volumeLicenseKey, LicenseRequest request)
        {
            LicenseRequest purchaser = request ?? new LicenseRequest();

            LicenseServerRequest serverRequest = new LicenseServerRequest();
            serverRequest.VolumeLicenseKey = volumeLicenseKey == null ? null : volumeLicenseKey.Trim();
            serverRequest.HardwareId = GetHardwareID();
            serverRequest.FirstName = Trimmed(purchaser.FirstName);
            serverRequest.LastName = Trimmed(purchaser.LastName);
            serverRequest.Email = Trimmed(purchaser.Email);
            serverRequest.Organization = Trimmed(purchaser.Organization);

            return serverRequest;
        }

        // Writes a granted licence file where uploads go and imports it; a refusal gives its status.
        private LicenseStatus InstallGrantedLicense(string kind, LicenseServerResponse response)
        {
            if (response == null)
            {
                log.Warn("No answer from the licence server to the " + kind + " licence request");
                return LicenseStatus.NOT_LICENSED;
            }

            if (!LicenseStatus.Success.Equals(response.Status) || response.LicenseFile == null || response.LicenseFile.Length == 0)
            {
                log.Info("The " + kind + " licence request was not granted: " + EnumUtils.GetDescription(response.Status) +
                         (string.IsNullOrEmpty(response.Message) ? "" : " (" + response.Message + ")"));

                return LicenseStatus.Success.Equals(response.Status) ? LicenseStatus.NOT_LICENSED : response.Status;
            }

            string path = ImportedLicenseFilePath();
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllBytes(path, response.LicenseFile);

            log.Info("The " + kind + " licence was granted and written to " + path);

            return ImportLicense(path);
        }

        // The same file LicenseController's upload writes: UploadedLicFileDir + "license.fl".
        private static string ImportedLicenseFilePath()
        {
            return (ReadSetting(UPLOADED_LICENSE_DIR_SETTING) ?? "") + LICENSE_FILE_NAME;
        }

        private static string ReadSetting(string key)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[key];
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (ConfigurationErrorsException e)
            {
                log.Error("Setting " + key + " could not be read: " + e.Message);
                return null;
            }
        }

        private static string ValueOf(Dictionary<string, string> info, string key)
        {
            string value;
            return info.TryGetValue(key, out value) ? value : null;
        }

        private static string Trimmed(string value)
        {
            return value == null ? null : value.Trim();
        }

        private static int ParseInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        #endregion
    }
}
