// Stands in for the maker's licence SDK client (mirovik.license.client) and the licence server it talks to, which
// are not to be had here. The stand-in ALWAYS REFUSES: every check fails, no licence file is accepted, no value is
// given, no feature is enabled, the server is never reachable and every request fails. It makes no key and nothing
// can pass it; it only keeps the program's own licence checks in force.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using mirovik.license.core.data;

namespace mirovik.license.client
{
    public class LicenseClient
    {
        private const string REFUSAL = "Refused: this server runs with the licence stand-in, which issues and accepts no licence";

        private readonly string _serverUrl;
        private readonly string _hardwareId;

        public LicenseClient(string serverUrl, string hardwareId)
        {
            _serverUrl = serverUrl;
            _hardwareId = hardwareId;
        }

        /// <summary>Address of the licence server this client would talk to.</summary>
        public string ServerUrl { get { return _serverUrl; } }

        /// <summary>Hardware id of the machine the licence is bound to.</summary>
        public string HardwareId { get { return _hardwareId; } }

        /// <summary>Status of the installed licence: never valid here.</summary>
        public LicenseStatus Check()
        {
            return LicenseStatus.NOT_LICENSED;
        }

        /// <summary>The server's verdict on the licensed configuration (a LicenseCheckStates name): none here.</summary>
        public string RetrieveCheckCode()
        {
            return null;
        }

        /// <summary>Value of a licence key: none here.</summary>
        public string GetValue(string key)
        {
            return null;
        }

        /// <summary>Whether a licensed feature is on: never here.</summary>
        public bool IsFeatureEnabled(string feature)
        {
            return false;
        }

        /// <summary>Purchaser and licence details of the installed licence: none here.</summary>
        public IDictionary<string, string> GetLicenseInformation()
        {
            return new Dictionary<string, string>();
        }

        /// <summary>Installs a licence file: every file is refused here.</summary>
        public LicenseStatus Import(byte[] licenseFile)
        {
            if (licenseFile == null)
            {
                throw new ArgumentNullException(nameof(licenseFile));
            }

            return LicenseStatus.NOT_LICENSED;
        }

        /// <summary>Whether the licence server answers: never here.</summary>
        public Task<bool> PingAsync()
        {
            return Task.FromResult(false);
        }

        /// <summary>Reports the agents in use to the licence server: refused here.</summary>
        public LicenseStatus Synchronize(int usedAgents)
        {
            return LicenseStatus.NOT_LICENSED;
        }

        /// <summary>Asks the licence server for a volume licence: refused here.</summary>
        public Task<LicenseServerResponse> RequestVolumeLicenseAsync(LicenseServerRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return Task.FromResult(new LicenseServerResponse(LicenseStatus.NOT_LICENSED, REFUSAL, null));
        }

        /// <summary>Asks the licence server for a trial licence: refused here.</summary>
        public Task<LicenseServerResponse> RequestTrialLicenseAsync(LicenseServerRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return Task.FromResult(new LicenseServerResponse(LicenseStatus.NOT_LICENSED, REFUSAL, null));
        }
    }
}
