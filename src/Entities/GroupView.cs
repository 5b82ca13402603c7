using System;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// Listing shape of a group: ConfigurationName sits next to ConfigurationId, while Group's
    /// rules and settings are left out.
    /// </summary>
    public class GroupView : BaseEntity
    {
        private string _configurationId;
        private string _configurationName;
        private DateTime _lastModified;
        private DateTime _lastSync;
        private string _syncStatus;

        public string ConfigurationId { get => _configurationId; set => _configurationId = value; }
        public string ConfigurationName { get => _configurationName; set => _configurationName = value; }
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
        public DateTime LastSync { get => _lastSync; set => _lastSync = value; }
        public string SyncStatus { get => _syncStatus; set => _syncStatus = value; }
    }
}
