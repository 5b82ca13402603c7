using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using log4net;
using mirovik.console.services;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Models;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Finds the CUCM that answers AXL for a configuration, reads its version and sets the HLog state of an
    /// operator's device, through AxlService.
    /// </summary>
    public class CallManagerService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string HLOG_ON = "on";
        private const string HLOG_OFF = "off";

        private string _axlVersion;

        /// <summary>AXL schema version (major.minor, e.g. "12.5") of the CUCM found by the last
        /// validateAxlAndCUCMConfig or getCUCMVersion; null when none answered.</summary>
        public string axlVersion { get => _axlVersion; set => _axlVersion = value; }

        /// <summary>
        /// The address of the first server that answers AXL (getCCMVersion) with these credentials: the servers
        /// in order, then the NAT addresses in order; null when none answers. The password may be given
        /// encrypted (as stored) or plain. Sets axlVersion.
        /// </summary>
        public string validateAxlAndCUCMConfig(string server1, string server2, string server3, string username, string password,
            string natAddress1, string natAddress2, string natAddress3, string configurationId)
        {
            string version;
            return FindCucm(server1, server2, server3, username, password, natAddress1, natAddress2, natAddress3, configurationId, out version);
        }

        /// <summary>
        /// The version of the first server that answers AXL (as validateAxlAndCUCMConfig picks it), e.g.
        /// "12.5.1.11900(146)"; null when none answers. Sets axlVersion.
        /// </summary>
        public string getCUCMVersion(string server1, string server2, string server3, string username, string password,
            string natAddress1, string natAddress2, string natAddress3, string configurationId)
        {
            string version;
            FindCucm(server1, server2, server3, username, password, natAddress1, natAddress2, natAddress3, configurationId, out version);
            return version;
        }

        /// <summary>
        /// Logs the operator's device into the hunt groups (status "on") or out of them ("off"), on the CUCM of
        /// the configuration of the operator's group. AXL runs in the background (AxlService.HlogIn).
        /// </summary>
        public void SetHlog(string status, Operator op)
        {
            string hlogStatus;
            if (HLOG_ON.Equals(status, StringComparison.OrdinalIgnoreCase))
            {
                hlogStatus = HLOG_ON;
            }
            else if (HLOG_OFF.Equals(status, StringComparison.OrdinalIgnoreCase))
            {
                hlogStatus = HLOG_OFF;
            }
            else
            {
                throw new ArgumentException("HLog status must be '" + HLOG_ON + "' or '" + HLOG_OFF + "', not '" + status + "'", nameof(status));
            }
            if (op == null)
            {
                throw new ArgumentNullException(nameof(op), "No operator to set the HLog state of");
            }
            if (op.Device == null || string.IsNullOrWhiteSpace(op.Device.Name))
            {
                throw new InvalidOperationException("Operator " + op.Id + " has no device");
            }

            Group group = GroupModel.GetInstance().GetGroup(op.GroupId);
            if (group == null)
            {
                throw new InvalidOperationException("Group " + op.GroupId + " of operator " + op.Id + " not found");
            }
            Configuration config = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);
            if (config == null)
            {
                throw new InvalidOperationException("Configuration " + group.ConfigurationId + " of group " + group.Id + " not found");
            }

            string cucmIp = config.IpToUseForAxlCUCM;
            if (string.IsNullOrWhiteSpace(cucmIp))
            {
                cucmIp = validateAxlAndCUCMConfig(config.AxlServer1, config.AxlServer2, config.AxlServer3,
                    config.AxlServiceUsername, config.AxlServicePassword,
                    config.CucmNatAddress, config.CucmNatAddress2, config.CucmNatAddress3, config.Id);
            }
            if (string.IsNullOrWhiteSpace(cucmIp))
            {
                throw new InvalidOperationException("No CUCM of configuration " + config.Id + " answers AXL");
            }

            log.Debug("Setting HLog " + hlogStatus + " on device " + op.Device.Name + " through " + cucmIp);
            AxlService.Instance.HlogIn(hlogStatus, op.Device.Name, config.AxlServiceUsername,
                PlainPassword(config.AxlServicePassword), cucmIp);
        }

        private string FindCucm(string server1, string server2, string server3, string username, string password,
            string natAddress1, string natAddress2, string natAddress3, string configurationId, out string version)
        {
            string plainPassword = PlainPassword(password);
            string cucmIp = TryServers(server1, server2, server3, username, plainPassword, out version);
            if (cucmIp == null && !(string.IsNullOrWhiteSpace(natAddress1) && string.IsNullOrWhiteSpace(natAddress2) && string.IsNullOrWhiteSpace(natAddress3)))
            {
                log.Debug("Configuration " + configurationId + ": no AXL server answered, trying the NAT addresses");
                cucmIp = TryServers(natAddress1, natAddress2, natAddress3, username, plainPassword, out version);
            }

            _axlVersion = cucmIp != null ? SchemaVersion(version) : null;
            if (cucmIp == null)
            {
                log.Warn("Configuration " + configurationId + ": no CUCM answers AXL for user " + username);
            }
            else
            {
                log.Debug("Configuration " + configurationId + ": CUCM " + cucmIp + " answers AXL, version " + version);
            }
            return cucmIp;
        }

        // The server AxlService.GetValidCucm picks (null when none answered its test), once its version is read.
        private static string TryServers(string server1, string server2, string server3, string username, string password, out string version)
        {
            version = null;
            string cucmIp;
            try
            {
                cucmIp = AxlService.Instance.GetValidCucm(server1, server2, server3, username, password);
                if (string.IsNullOrWhiteSpace(cucmIp))
                {
                    return null;
                }
                version = AxlService.Instance.getCUCMVersion(cucmIp, username, password);
            }
            catch (Exception e)
            {
                log.Debug("No AXL answer from " + server1 + "/" + server2 + "/" + server3 + ": " + e.Message);
                return null;
            }
            return string.IsNullOrWhiteSpace(version) ? null : cucmIp;
        }

        // "12.5.1.11900(146)" -> "12.5"
        private static string SchemaVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }
            string[] parts = version.Trim().Split('.');
            if (parts.Length < 2)
            {
                return parts[0];
            }
            int digits = 0;
            while (digits < parts[1].Length && char.IsDigit(parts[1][digits]))
            {
                digits++;
            }
            return digits > 0 ? parts[0] + "." + parts[1].Substring(0, digits) : parts[0];
        }

        // Stored passwords are encrypted (EncryptProxy); the configuration routes pass them plain.
        private static string PlainPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return password;
            }
            try
            {
                return EncryptProxy.Decrypt(password);
            }
            catch (FormatException)
            {
                return password;
            }
            catch (CryptographicException)
            {
                return password;
            }
            catch (KeyNotFoundException)
            {
                log.Warn("No generator key loaded: the AXL password is used as given");
                return password;
            }
        }
    }
}
