/*
 * Holds one configuration record as a mutable data carrier for connection, directory-source,
 * messaging, queue, licensing and per-user display and timing settings. Each property wraps its
 * own private backing field with a plain get and set, with no validation, so any value is stored
 * exactly as given, including null, empty or negative values. The constructor seeds a few numeric
 * user parameters and flags and stamps the sync status from a Schedule constant. Every other
 * member starts at its type default: null for strings and lists, false for bools, zero for ints,
 * and DateTime's default for dates. No method here reads or combines properties, so any rule that
 * links them must be kept by the code that fills and reads the object.
 */
using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// Derives from BaseEntity, whose parameterless constructor runs before the body below. That
    /// ordering means the defaults assigned here are in place once construction finishes.
    /// </summary>
    public class Configuration : BaseEntity
    {
        #region constructor

        /// <summary>
        /// Sets defaults only for the members listed in the body, so a caller can rely on them
        /// without loading stored data. Anything not assigned here keeps its type default until a
        /// setter is called.
        /// </summary>
        public Configuration()
        {
            // This is the only bool the constructor sets to true. Every other bool property starts
            // false, either by an explicit assignment or by the type default.
            IsConsoleManageByServer = true;
            // Seeded with 1. The setter accepts 0 or a negative value without complaint, so any
            // code that splits requests by this size has to guard against such values itself.
            UserParamAxlRequestChunkSize = 1;
            // The speed-dial and directory limits below both start at 64, while the call-history
            // limit starts at 200. Each can be changed independently.
            UserParamDisplayedSpeedDialsLimit = 64;
            UserParamDisplayedDirectoriesLimit = 64;
            UserParamDisplayedCallHistoryLimit = 200;
            // The parked-call warning defaults to 60 and the error threshold to 120, so warning
            // comes first by default. The setters do not enforce that order: storing a warning of
            // 150 with an error of 120 is accepted as is.
            UserParamParkedCallWarningAfter = 60;
            UserParamParkedCallErrorAfter = 120;
            // Seeded with 600. No other member here refers to this value.
            UserParamNotesRetentionTime = 600;
            // Call-hold thresholds follow the same 60-then-120 pairing as the parked-call ones.
            // Again, nothing here checks the order between warning and error.
            UserParamCallHoldTimeWarningAfter = 60;
            UserParamCallHoldTimeErrorAfter = 120;
            // Explicitly false, which matches the bool default. Removing this line would not
            // change the starting value.
            UserParamEnableDebugLogging = false;
            // Taken from a constant on the Schedule type, so a new record starts in that status
            // rather than with null, unlike every other string property here.
            SyncStatus = valranix.Entities.Schedule.SYNC_STATUS_SYNC;
        }

        #endregion

        /// <summary>
        /// Not set by the constructor, so it holds DateTime's default until assigned. A caller
        /// cannot tell that apart from an explicitly stored default value.
        /// </summary>
        private DateTime _lastSync;
        public DateTime LastSync { get => _lastSync; set => _lastSync = value; }

        private string _syncStatus;
        public string SyncStatus { get => _syncStatus; set => _syncStatus = value; }

        private string _csvName;
        public string CsvName { get => _csvName; set => _csvName = value; }

        /// <summary>
        /// Dial rules and directory rules share the DialDirRule element type but are kept in
        /// separate lists. Both are null until assigned, and the setter stores the caller's list
        /// reference, so later changes through either reference are seen by both.
        /// </summary>
        private IList<DialDirRule> _dialRules;
        public IList<DialDirRule> DialRules { get => _dialRules; set => _dialRules = value; }

        private IList<DialDirRule> _dirRules;
        public IList<DialDirRule> DirRules { get => _dirRules; set => _dirRules = value; }

        private DateTime _lastModified;
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }

        private bool _isConsoleManageByServer;
        public bool IsConsoleManageByServer { get => _isConsoleManageByServer; set => _isConsoleManageByServer = value; }

        /// <summary>
        /// Stored as free text, with no address format check in this class.
        /// </summary>
        private string _valraNixIp;
        public string ValraNixIp { get => _valraNixIp; set => _valraNixIp = value; }

        /// <summary>
        /// Three numbered server slots are kept as separate fields rather than a list. The same
        /// pattern repeats for the JTAPI NAT addresses, AXL servers, CUCM NAT addresses and
        /// directory-source CUCM servers, so adding a fourth slot means adding a field and property
        /// in each group.
        /// </summary>
        private string _cucmServer1;
        public string CucmServer1 { get => _cucmServer1; set => _cucmServer1 = value; }

        private string _cucmServer2;
        public string CucmServer2 { get => _cucmServer2; set => _cucmServer2 = value; }

        private string _cucmServer3;
        public string CucmServer3 { get => _cucmServer3; set => _cucmServer3 = value; }

        private string _jtapiNatAddress1;
        public string JtapiNatAddress1 { get => _jtapiNatAddress1; set => _jtapiNatAddress1 = value; }

        private string _jtapiNatAddress2;
        public string JtapiNatAddress2 { get => _jtapiNatAddress2; set => _jtapiNatAddress2 = value; }

        private string _jtapiNatAddress3;
        public string JtapiNatAddress3 { get => _jtapiNatAddress3; set => _jtapiNatAddress3 = value; }

        private string _cucmApplicationUsername;
        public string CucmApplicationUsername { get => _cucmApplicationUsername; set => _cucmApplicationUsername = value; }

        /// <summary>
        /// The getter returns the stored string unchanged, and the same holds for every other
        /// password property in this class.
        /// </summary>
        private string _cucmApplicationPassword;
        public string CucmApplicationPassword { get => _cucmApplicationPassword; set => _cucmApplicationPassword = value; }

        private string _axlServer1;
        public string AxlServer1 { get => _axlServer1; set => _axlServer1 = value; }

        private string _axlServer2;
        public string AxlServer2 { get => _axlServer2; set => _axlServer2 = value; }

        private string _axlServer3;
        public string AxlServer3 { get => _axlServer3; set => _axlServer3 = value; }

        private string _axlServiceUsername;
        public string AxlServiceUsername { get => _axlServiceUsername; set => _axlServiceUsername = value; }

        private string _axlServicePassword;
        public string AxlServicePassword { get => _axlServicePassword; set => _axlServicePassword = value; }

        private string _voiceMailTransferPrefix;
        public string VoicemailTransferPrefix { get => _voiceMailTransferPrefix; set => _voiceMailTransferPrefix = value; }

        private string _voicemailPilotNumber;
        public string VoicemailPilotNumber { get => _voicemailPilotNumber; set => _voicemailPilotNumber = value; }

        private string _voiceMailAllowedPartitions;
        /// <summary>
        /// The backing field's name differs from this property's name, but both refer to the same
        /// single value.
        /// </summary>
        public string VoicemailAllowedParkingPartition { get => _voiceMailAllowedPartitions; set => _voiceMailAllowedPartitions = value; }

        private string _partitionConfigurationAllowedPartitions;
        public string PartitionConfigurationAllowedPartitions { get => _partitionConfigurationAllowedPartitions; set => _partitionConfigurationAllowedPartitions = value; }

        /// <summary>
        /// Kept as free text. The LDAP, CUCM, generic and UDS directory settings below are all
        /// stored side by side whatever this holds, and nothing in this class chooses among them.
        /// </summary>
        private string _directorySourceType;
        public string DirectorySourceType { get => _directorySourceType; set => _directorySourceType = value; }

        private string _directorySourceRemoteCSVPath;
        public string DirectorySourceRemoteCSVPath { get => _directorySourceRemoteCSVPath; set => _directorySourceRemoteCSVPath = value; }

        private string _directorySourceLDAPAuthMethod;
        public string DirectorySourceLDAPAuthMethod { get => _directorySourceLDAPAuthMethod; set => _directorySourceLDAPAuthMethod = value; }

        private string _directorySourceLDAPConnectionString;
        public string DirectorySourceLDAPConnectionString { get => _directorySourceLDAPConnectionString; set => _directorySourceLDAPConnectionString = value; }

        private string _directorySourceLDAPBasedn;
        public string DirectorySourceLDAPBasedn { get => _directorySourceLDAPBasedn; set => _directorySourceLDAPBasedn = value; }

        private string _directorySourceLDAPProtocol;
        public string DirectorySourceLDAPProtocol { get => _directorySourceLDAPProtocol; set => _directorySourceLDAPProtocol = value; }

        private string _directorySourceLDAPServer;
        public string DirectorySourceLDAPServer { get => _directorySourceLDAPServer; set => _directorySourceLDAPServer = value; }

        /// <summary>
        /// Held as a string, not an int, so no numeric or range check applies here. Any text,
        /// including an empty string, is kept.
        /// </summary>
        private string _directorySourceLDAPPort;
        public string DirectorySourceLDAPPort { get => _directorySourceLDAPPort; set => _directorySourceLDAPPort = value; }

        private string _directorySourceLDAPRoot;
        public string DirectorySourceLDAPRoot { get => _directorySourceLDAPRoot; set => _directorySourceLDAPRoot = value; }

        private string _directorySourceLDAPUsername;
        public string DirectorySourceLDAPUsername { get => _directorySourceLDAPUsername; set => _directorySourceLDAPUsername = value; }

        private string _directorySourceLDAPPassword;
        public string DirectorySourceLDAPPassword { get => _directorySourceLDAPPassword; set => _directorySourceLDAPPassword = value; }

        private string _directorySourceLDAPSearchFilter;
        public string DirectorySourceLDAPSearchFilter { get => _directorySourceLDAPSearchFilter; set => _directorySourceLDAPSearchFilter = value; }

        private string _directorySourceLDAPFieldMapping;
        public string DirectorySourceLDAPFieldMapping { get => _directorySourceLDAPFieldMapping; set => _directorySourceLDAPFieldMapping = value; }

        /// <summary>
        /// Starts false. Setting it does not copy or clear the CUCM fields that follow, which keep
        /// their own values either way.
        /// </summary>
        private bool _directorySourceUseSameSettingsAsConfig;
        public bool DirectorySourceUseSameSettingsAsConfig { get => _directorySourceUseSameSettingsAsConfig; set => _directorySourceUseSameSettingsAsConfig = value; }

        private string _directorySourceCUCM_Server_1;
        public string DirectorySourceCUCM_Server_1 { get => _directorySourceCUCM_Server_1; set => _directorySourceCUCM_Server_1 = value; }

        private string _directorySourceCUCM_Server_2;
        public string DirectorySourceCUCM_Server_2 { get => _directorySourceCUCM_Server_2; set => _directorySourceCUCM_Server_2 = value; }

        private string _directorySourceCUCM_Server_3;
        public string DirectorySourceCUCM_Server_3 { get => _directorySourceCUCM_Server_3; set => _directorySourceCUCM_Server_3 = value; }

        private string _directorySourceCUCM_Username;
        public string DirectorySourceCUCM_Username { get => _directorySourceCUCM_Username; set => _directorySourceCUCM_Username = value; }

        private string _directorySourceCUCM_Password;
        public string DirectorySourceCUCM_Password { get => _directorySourceCUCM_Password; set => _directorySourceCUCM_Password = value; }

        /// <summary>
        /// These generic directory-source settings sit alongside the LDAP-prefixed ones. Both sets
        /// exist independently and neither overrides the other here.
        /// </summary>
        private string _directorySourceAuthMethod;
        public string DirectorySourceAuthMethod { get => _directorySourceAuthMethod; set => _directorySourceAuthMethod = value; }

        private string _directorySourceConnectionString;
        public string DirectorySourceConnectionString { get => _directorySourceConnectionString; set => _directorySourceConnectionString = value; }

        private string _directorySourceUsername;
        public string DirectorySourceUsername { get => _directorySourceUsername; set => _directorySourceUsername = value; }

        private string _directorySourcePassword;
        public string DirectorySourcePassword { get => _directorySourcePassword; set => _directorySourcePassword = value; }

        private string _directorySourceSearchFilter;
        public string DirectorySourceSearchFilter { get => _directorySourceSearchFilter; set => _directorySourceSearchFilter = value; }

        private string _directorySourceFieldMapping;
        public string DirectorySourceFieldMapping { get => _directorySourceFieldMapping; set => _directorySourceFieldMapping = value; }

        private string _directorySourceUDSUrl;
        public string DirectorySourceUDSUrl { get => _directorySourceUDSUrl; set => _directorySourceUDSUrl = value; }

        private string _directorySourceId;
        public string DirectorySourceId { get => _directorySourceId; set => _directorySourceId = value; }

        /// <summary>
        /// The property name starts in lower case and uses the concrete List type, unlike the IList
        /// used for the rule lists. It is null until assigned.
        /// </summary>
        private List<ConfigurationDS> _listConfigurationDS;
        public List<ConfigurationDS> listConfigurationDS { get => _listConfigurationDS; set => _listConfigurationDS = value; }


        /// <summary>
        /// The Exchange settings below are independent strings with no defaults. The version is
        /// stored as text, so no parsing occurs in this class.
        /// </summary>
        private string _exchangeURL;
        public string ExchangeURL { get => _exchangeURL; set => _exchangeURL = value; }


        private string _exchangeUserID;
        public string ExchangeUserID { get => _exchangeUserID; set => _exchangeUserID = value; }


        private string _exchangePassword;
        public string ExchangePassword { get => _exchangePassword; set => _exchangePassword = value; }


        private string _exchangeVersion;
        public string ExchangeVersion { get => _exchangeVersion; set => _exchangeVersion = value; }

        private string _queueServerURL;
        public string QueueServerURL { get => _queueServerURL; set => _queueServerURL = value; }

        private string _queueUsername;
        public string QueueUsername { get => _queueUsername; set => _queueUsername = value; }

        private string _queuePassword;
        public string QueuePassword { get => _queuePassword; set => _queuePassword = value; }

        /// <summary>
        /// A single string field. If it holds several numbers, nothing here splits or validates
        /// them.
        /// </summary>
        private string _queueHuntPilotNumbers;
        public string QueueHuntPilotNumbers { get => _queueHuntPilotNumbers; set => _queueHuntPilotNumbers = value; }

        /// <summary>
        /// A separate property from every stored credential above. Setting it does not change any
        /// of them.
        /// </summary>
        private string _settingsNewPassword;
        public string SettingsNewPassword { get => _settingsNewPassword; set => _settingsNewPassword = value; }

        /// <summary>
        /// The int user parameters from here on are exposed through plain setters with no bounds.
        /// Only the ones assigned in the constructor have non-zero starting values.
        /// </summary>
        private int _userParamAxlRequestChunkSize;
        public int UserParamAxlRequestChunkSize { get => _userParamAxlRequestChunkSize; set => _userParamAxlRequestChunkSize = value; }

        private int _userParamDisplayedSpeedDialsLimit;
        public int UserParamDisplayedSpeedDialsLimit { get => _userParamDisplayedSpeedDialsLimit; set => _userParamDisplayedSpeedDialsLimit = value; }

        private int _userParamDisplayedDirectoriesLimit;
        public int UserParamDisplayedDirectoriesLimit { get => _userParamDisplayedDirectoriesLimit; set => _userParamDisplayedDirectoriesLimit = value; }

        private int _userParamDisplayedCallHistoryLimit;
        public int UserParamDisplayedCallHistoryLimit { get => _userParamDisplayedCallHistoryLimit; set => _userParamDisplayedCallHistoryLimit = value; }

        private int _userParamParkedCallWarningAfter;
        public int UserParamParkedCallWarningAfter { get => _userParamParkedCallWarningAfter; set => _userParamParkedCallWarningAfter = value; }

        private int _userParamParkedCallErrorAfter;
        public int UserParamParkedCallErrorAfter { get => _userParamParkedCallErrorAfter; set => _userParamParkedCallErrorAfter = value; }

        private int _userParamNotesRetentionTime;
        public int UserParamNotesRetentionTime { get => _userParamNotesRetentionTime; set => _userParamNotesRetentionTime = value; }

        private int _userParamCallHoldTimeWarningAfter;
        public int UserParamCallHoldTimeWarningAfter { get => _userParamCallHoldTimeWarningAfter; set => _userParamCallHoldTimeWarningAfter = value; }

        private int _userParamCallHoldTimeErrorAfter;
        public int UserParamCallHoldTimeErrorAfter { get => _userParamCallHoldTimeErrorAfter; set => _userParamCallHoldTimeErrorAfter = value; }

        /// <summary>
        /// Not assigned by the constructor, so it starts false.
        /// </summary>
        private bool _userParamApplicationAutoFocus;
        public bool UserParamApplicationAutoFocus { get => _userParamApplicationAutoFocus; set => _userParamApplicationAutoFocus = value; }

        private bool _userParamEnableDebugLogging;
        public bool UserParamEnableDebugLogging { get => _userParamEnableDebugLogging; set => _userParamEnableDebugLogging = value; }

        private bool _enableReporting;
        public bool EnableReporting { get => _enableReporting; set => _enableReporting = value; }

        /// <summary>
        /// Declared as an int rather than a bool, so any integer is accepted, not just 0 or 1.
        /// </summary>
        private int _hasGroups;
        public int HasGroups { get => _hasGroups; set => _hasGroups = value; }

        /// <summary>
        /// Starts false, and no link to the interval value below is enforced here.
        /// </summary>
        private bool _disableHLOGButton;
        public bool DisableHLOGButton { get => _disableHLOGButton; set => _disableHLOGButton = value; }

        private string _licenseKey;
        public string LicenseKey { get => _licenseKey; set => _licenseKey = value; }

        private string _cucmNatAddress;
        public string CucmNatAddress { get => _cucmNatAddress; set => _cucmNatAddress = value; }

        private string _cucmNatAddress2;
        public string CucmNatAddress2 { get => _cucmNatAddress2; set => _cucmNatAddress2 = value; }

        private string _cucmNatAddress3;
        public string CucmNatAddress3 { get => _cucmNatAddress3; set => _cucmNatAddress3 = value; }

        /// <summary>
        /// Both values are free-text strings kept apart from the numbered server and NAT slots.
        /// Nothing here derives them from those slots.
        /// </summary>
        private string _ipToUseForAxlCUCM;
        public string IpToUseForAxlCUCM { get => _ipToUseForAxlCUCM; set => _ipToUseForAxlCUCM = value; }

        private string _ipToUseForCUCM;
        public string IpToUseForCUCM { get => _ipToUseForCUCM; set => _ipToUseForCUCM = value; }

        private bool _deviceSelection;
        public bool DeviceSelection { get => _deviceSelection; set => _deviceSelection = value; }

        /// <summary>
        /// Stored as text with no default, unlike the numeric user parameters.
        /// </summary>
        private string _axlVersion;
        public string AxlVersion { get => _axlVersion; set => _axlVersion = value; }

        private bool _blindTransfer;
        public bool BlindTransfer { get => _blindTransfer; set => _blindTransfer = value; }

        private bool _cacheDirectory;
        public bool CacheDirectory { get => _cacheDirectory; set => _cacheDirectory = value; }

        private bool _deviceList;
        public bool DeviceList { get => _deviceList; set => _deviceList = value; }

        /// <summary>
        /// Not seeded by the constructor, so it starts at 0 until a caller sets it.
        /// </summary>
        private int _hLogInterval;
        public int HLogInterval { get => _hLogInterval; set => _hLogInterval = value; }

        /// <summary>
        /// The property has the same name as its element type. C# resolves the name by context, so
        /// inside this class the bare name can refer to either the type or the member, which
        /// matters when editing code that uses it. It is null until assigned.
        /// </summary>
        private List<EmergencyList> _emergencyList;
        public List<EmergencyList> EmergencyList { get => _emergencyList; set => _emergencyList = value; }

    }
}
