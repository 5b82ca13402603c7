using System;
using System.Reflection;
using log4net;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    /// <summary>
    /// The configuration a group's consoles work with: the CUCM configuration the group points at
    /// (Group.ConfigurationId) with the group's own settings laid over it (directory sources, directory rules,
    /// Exchange, queue, voicemail, partitions, user parameters, HLOG, reporting, device and transfer options),
    /// as ConfigurationModel.CopyGroupIntoConfig copies them, and the group's sync state.
    /// The result is built for the caller and never stored; passwords stay as stored (encrypted).
    /// </summary>
    public class GroupConfigModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object instanceLock = new object();
        private static GroupConfigModel _instance;

        private GroupConfigModel()
        {
        }

        /// <summary>
        /// The lock ensures concurrent first calls create only one instance.
        /// </summary>
        public static GroupConfigModel GetInstance()
        {
            lock (instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new GroupConfigModel();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The group's configuration with the group's settings in it, or null when the group, its ConfigurationId or
        /// that configuration does not exist.
        /// isMultiDirectoryEnabled: the group's directory sources are its ListDirectorySourceId (multi-directory);
        /// otherwise its single DirectorySourceId. A group that has no list but a single source keeps that source even
        /// when isMultiDirectoryEnabled is true (a group saved before multi-directory was enabled).
        /// </summary>
        public Configuration GetConfigWrapperByGroupId(string groupId, bool isMultiDirectoryEnabled)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return null;
            }

            Group group = GroupModel.GetInstance().GetGroup(groupId);
            if (group == null)
            {
                log.Debug("GroupConfigModel->GetConfigWrapperByGroupId>> no group " + groupId);
                return null;
            }
            if (string.IsNullOrWhiteSpace(group.ConfigurationId))
            {
                log.Debug("GroupConfigModel->GetConfigWrapperByGroupId>> group " + groupId + " has no configuration");
                return null;
            }

            Configuration configuration = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);
            if (configuration == null)
            {
                log.Error("GroupConfigModel->GetConfigWrapperByGroupId>> group " + groupId + " points at configuration "
                    + group.ConfigurationId + ", which does not exist");
                return null;
            }

            // Examples. Multi off, no single source, list [a,b]: useList false, and the group
            // takes a. Multi on, empty list, single x: useList false, and x is kept. Multi on, no
            // list and no single source: useList true.
            bool hasList = group.ListDirectorySourceId != null && group.ListDirectorySourceId.Count > 0;
            bool useList = isMultiDirectoryEnabled && (hasList || string.IsNullOrEmpty(group.DirectorySourceId));
            if (!useList && string.IsNullOrEmpty(group.DirectorySourceId) && hasList)
            {
                // Single directory, but the group only has a list (saved while multi-directory was enabled): its first source.
                group.DirectorySourceId = group.ListDirectorySourceId[0];
            }

            ConfigurationModel.GetInstance().CopyGroupIntoConfig(group, configuration, useList);
            // Single mode with no source at all: the result then carries no directory sources,
            // whatever the list held after the copy.
            if (!useList && string.IsNullOrEmpty(group.DirectorySourceId))
            {
                configuration.listConfigurationDS.Clear();
            }

            // Sync state is always the group's own, replacing the configuration's.
            configuration.SyncStatus = group.SyncStatus;
            configuration.LastSync = group.LastSync;

            log.Debug("GroupConfigModel->GetConfigWrapperByGroupId>> group " + groupId + " with configuration " + configuration.Id
                + ", " + configuration.listConfigurationDS.Count + " directory source(s)");
            return configuration;
        }
    }
}
