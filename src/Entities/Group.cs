using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class Group : BaseEntity
    {
        /// <summary>
        /// SyncStatus is free text; compare it with these constants, as matching is by exact text,
        /// case and spacing included.
        /// </summary>
        public const string SYNC_STATUS_IN_PROGRESS = "In progress";
        public const string SYNC_STATUS_ERROR = "Error";

        private string _configurationId;
        /// <summary>
        /// A single DirectorySourceId and a ListDirectorySourceId are both kept; neither is derived
        /// from the other in this class.
        /// </summary>
        private string _directorySourceId;
        private List<string> _listDirectorySourceId;
        private List<string> _hl7Facilities;
        private List<string> _speedDials;
        /// <summary>
        /// Backs both AvailableVersion and UpdateId, so writing through either name changes both.
        /// </summary>
        private string _availableVersion;
        private string _syncStatus;
        private DateTime _lastSync;
        private DateTime _lastModified;
        private string _departmentFilter;
        private string _departmentFilterFrom;
        private IList<DialDirRule> _dirRules;
        private string _exchangeURL;
        private string _exchangeUserID;
        private string _exchangePassword;
        private string _exchangeVersion;
        private string _queueServerURL;
        private string _queueUsername;
        private string _queuePassword;
        private string _queueHuntPilotNumbers;
        private string _voicemailTransferPrefix;
        private string _voicemailPilotNumber;
        private string _voicemailAllowedParkingPartition;
        private string _partitionConfigurationAllowedPartitions;
        private int _userParamAxlRequestChunkSize;
        private int _userParamDisplayedSpeedDialsLimit;
        private int _userParamDisplayedDirectoriesLimit;
        private int _userParamDisplayedCallHistoryLimit;
        private int _userParamParkedCallWarningAfter;
        private int _userParamParkedCallErrorAfter;
        private int _userParamNotesRetentionTime;
        private int _userParamCallHoldTimeWarningAfter;
        private int _userParamCallHoldTimeErrorAfter;
        private bool _userParamApplicationAutoFocus;
        private bool _userParamEnableDebugLogging;
        private bool _enableReporting;
        private bool _disableHLOGButton;
        private bool _deviceSelection;
        private bool _blindTransfer;
        private bool _cacheDirectory;
        private bool _deviceList;
        private int _hLogInterval;

        public string ConfigurationId { get => _configurationId; set => _configurationId = value; }
        public string DirectorySourceId { get => _directorySourceId; set => _directorySourceId = value; }
        /// <summary>
        /// The lists are null until assigned, and a document without them reads back null rather
        /// than empty, so check before iterating.
        /// </summary>
        public List<string> ListDirectorySourceId { get => _listDirectorySourceId; set => _listDirectorySourceId = value; }
        public List<string> HL7Facilities { get => _hl7Facilities; set => _hl7Facilities = value; }
        public List<string> SpeedDials { get => _speedDials; set => _speedDials = value; }

        // Id of the AvailableUpdate offered to this group's clients.
        public string AvailableVersion { get => _availableVersion; set => _availableVersion = value; }

        // GroupModel.GetGroupsByUpdate[Raw] filter on "UpdateId": the same value as AvailableVersion.
        public string UpdateId { get => _availableVersion; set => _availableVersion = value; }

        public string SyncStatus { get => _syncStatus; set => _syncStatus = value; }
        /// <summary>
        /// Not nullable: a group never synced holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime LastSync { get => _lastSync; set => _lastSync = value; }
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
        public string DepartmentFilter { get => _departmentFilter; set => _departmentFilter = value; }
        public string DepartmentFilterFrom { get => _departmentFilterFrom; set => _departmentFilterFrom = value; }

        // Settings copied to and from Configuration (ConfigurationModel.MigrationCopyConfigIntoGroup / CopyGroupIntoConfig).
        public IList<DialDirRule> DirRules { get => _dirRules; set => _dirRules = value; }
        public string ExchangeURL { get => _exchangeURL; set => _exchangeURL = value; }
        public string ExchangeUserID { get => _exchangeUserID; set => _exchangeUserID = value; }
        public string ExchangePassword { get => _exchangePassword; set => _exchangePassword = value; }
        public string ExchangeVersion { get => _exchangeVersion; set => _exchangeVersion = value; }
        public string QueueServerURL { get => _queueServerURL; set => _queueServerURL = value; }
        public string QueueUsername { get => _queueUsername; set => _queueUsername = value; }
        public string QueuePassword { get => _queuePassword; set => _queuePassword = value; }
        public string QueueHuntPilotNumbers { get => _queueHuntPilotNumbers; set => _queueHuntPilotNumbers = value; }
        public string VoicemailTransferPrefix { get => _voicemailTransferPrefix; set => _voicemailTransferPrefix = value; }
        public string VoicemailPilotNumber { get => _voicemailPilotNumber; set => _voicemailPilotNumber = value; }
        public string VoicemailAllowedParkingPartition { get => _voicemailAllowedParkingPartition; set => _voicemailAllowedParkingPartition = value; }
        public string PartitionConfigurationAllowedPartitions { get => _partitionConfigurationAllowedPartitions; set => _partitionConfigurationAllowedPartitions = value; }
        /// <summary>
        /// The int settings default to 0 and the bools to false when a document lacks them; no
        /// other defaults are set here.
        /// </summary>
        public int UserParamAxlRequestChunkSize { get => _userParamAxlRequestChunkSize; set => _userParamAxlRequestChunkSize = value; }
        public int UserParamDisplayedSpeedDialsLimit { get => _userParamDisplayedSpeedDialsLimit; set => _userParamDisplayedSpeedDialsLimit = value; }
        public int UserParamDisplayedDirectoriesLimit { get => _userParamDisplayedDirectoriesLimit; set => _userParamDisplayedDirectoriesLimit = value; }
        public int UserParamDisplayedCallHistoryLimit { get => _userParamDisplayedCallHistoryLimit; set => _userParamDisplayedCallHistoryLimit = value; }
        /// <summary>
        /// Each warning threshold and its error threshold are set independently; this class does
        /// not keep one below the other.
        /// </summary>
        public int UserParamParkedCallWarningAfter { get => _userParamParkedCallWarningAfter; set => _userParamParkedCallWarningAfter = value; }
        public int UserParamParkedCallErrorAfter { get => _userParamParkedCallErrorAfter; set => _userParamParkedCallErrorAfter = value; }
        public int UserParamNotesRetentionTime { get => _userParamNotesRetentionTime; set => _userParamNotesRetentionTime = value; }
        public int UserParamCallHoldTimeWarningAfter { get => _userParamCallHoldTimeWarningAfter; set => _userParamCallHoldTimeWarningAfter = value; }
        public int UserParamCallHoldTimeErrorAfter { get => _userParamCallHoldTimeErrorAfter; set => _userParamCallHoldTimeErrorAfter = value; }
        public bool UserParamApplicationAutoFocus { get => _userParamApplicationAutoFocus; set => _userParamApplicationAutoFocus = value; }
        public bool UserParamEnableDebugLogging { get => _userParamEnableDebugLogging; set => _userParamEnableDebugLogging = value; }
        public bool EnableReporting { get => _enableReporting; set => _enableReporting = value; }
        public bool DisableHLOGButton { get => _disableHLOGButton; set => _disableHLOGButton = value; }
        public bool DeviceSelection { get => _deviceSelection; set => _deviceSelection = value; }
        public bool BlindTransfer { get => _blindTransfer; set => _blindTransfer = value; }
        public bool CacheDirectory { get => _cacheDirectory; set => _cacheDirectory = value; }
        public bool DeviceList { get => _deviceList; set => _deviceList = value; }
        public int HLogInterval { get => _hLogInterval; set => _hLogInterval = value; }
    }
}
