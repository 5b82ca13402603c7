/*
 * Copies configuration data into the groups that reference it, and reconciles each group's
 * directory-source fields with a flag read from the license. Migrate copies every referenced
 * configuration into its group and saves the group, then trims those configurations in a second
 * pass, and records a named migration at the end. MigrateMultiDirectory runs the configuration and
 * group steps in that order and records its own migration. CheckMultiDirectoryLicencyType uses the
 * license flag to move every group to either a list of directory sources or a single source.
 */
using System;
using System.Collections.Generic;
using log4net;
using ValraNix.API.Entities;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ValraNix.API.Models;
using ValraNix.API.Services;

namespace ValraNix.API.Jobs
{
    public class ConfigsToGroupsMigration
    {
        private static readonly ILog aud = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Any exception is logged and swallowed, so the migration record is only added when every
        /// step succeeded; groups saved before a failure stay updated.
        /// </summary>
        public static void Migrate()
        {
            try
            {
                IList<Group> groups = GroupModel.GetInstance().GetGroups();
                foreach (var group in groups)
                {
                    if (group.ConfigurationId != null)
                    {
                        //Copy configuration data into Group
                        var configuration = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);
                        ConfigurationModel.GetInstance().MigrationCopyConfigIntoGroup(configuration, group);
                        GroupModel.GetInstance().UpdateGroupWithoutEncryptPwd(group.Id, group, group.TenantId);
                    }
                }

                // Trimming runs only after every group has been copied, so no copy reads a
                // configuration that an earlier group's pass has already trimmed.
                foreach (var group in groups)
                {
                    if (group.ConfigurationId != null)
                    {
                        var configuration = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);
                        ConfigurationModel.GetInstance().MigrationCleanConfigsUnneededFields(configuration);
                    }
                }

                Migration migration = new Migration();
                migration.Name = "ConfigsToGroupsMigration";
                MigrationsModel.GetInstance().Add(migration);
            }
            catch (Exception e)
            {
                aud.Error("[ConfigsToGroupsMigration] ERROR: " + e.ToString());
            }
        }

        /// <summary>
        /// Nothing here catches exceptions, so a failure reaches the caller and no migration record
        /// is added.
        /// </summary>
        public static void MigrateMultiDirectory()
        {
            ConfigurationModel.GetInstance().MigrationMultiDirectory();
            GroupModel.GetInstance().MigrationMultiDirectory();
            Migration migration = new Migration
            {
                Name = Constants.MULTI_DIRECTORY_MIGRATION_ID
            };
            MigrationsModel.GetInstance().Add(migration);
        }

        public static void CheckMultiDirectoryLicencyType()
        {
            // The flag stays false when the license is missing, is not valid JSON, or lacks the
            // key, so those cases take the single-source branch.
            var flag = false;
            try
            {
                // Get prevoius license value.
                var license = LicenseService.Current().GetValueFor("license_type");
                // Set array to JSON type.
                var defaultValue = JObject.Parse(license);
                aud.Debug("License data:" + license);
                if (defaultValue["min_directory_count"] != null)
                {
                    // If this value cannot be read as a bool, the exception is caught below and
                    // the flag keeps its last value.
                    aud.Debug("Current multidirectory flag is:" + defaultValue["min_directory_count"].Value<bool>());
                    // Get defoult value.
                    flag = Convert.ToBoolean(defaultValue["min_directory_count"]);
                }
            }
            catch (System.Exception e)
            {
                aud.Debug("Multidirectory error:" + (e == null ? null : e.ToString()));
            }

            // This call is outside the try, so a failure here reaches the caller.
            IList<Group> groups = GroupModel.GetInstance().GetGroups();
            if (flag)
            {
                // Update value list data from new version.
                foreach (var group in groups)
                {
                    var changedDictionary = false;
                    var changedList = false;
                    // Example: single source "a" and a null list end as list ["a"] with the single
                    // source null, a reset sync status, and a save.
                    if (group.ListDirectorySourceId == null)
                    {
                        group.ListDirectorySourceId = new List<string>();
                    }
                    if (group.DirectorySourceId != null)
                    {
                        if (!group.ListDirectorySourceId.Contains(group.DirectorySourceId))
                        {
                            group.ListDirectorySourceId.Add(group.DirectorySourceId);
                            changedList = true;
                        }
                    }
                    // The single source is cleared even when the list already held it; that case
                    // is saved without resetting the sync status.
                    if (group.DirectorySourceId != null)
                    {
                        group.DirectorySourceId = null;
                        changedDictionary = true;
                    }
                    if (changedList)
                    {
                        group.SyncStatus = "[]";
                        group.LastModified = DateTime.Now;
                    }
                    if (changedList || changedDictionary)
                    {
                        // A failed update is logged and the loop moves on to the next group.
                        if (!GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId))
                        {
                            aud.Error("[ConfigsToGroupsMigration] Update multidirectory license group failed:" + group.Id);
                        }
                    }
                }
            }
            else
            {
                // Update value list data from new version.
                foreach (var group in groups)
                {
                    var changedDictionary = false;
                    var changedList = false;
                    // Example: no single source and list ["a","b"] end as single source "a" and a
                    // null list; "b" is dropped.
                    if (group.DirectorySourceId == null)
                    {
                        if (group.ListDirectorySourceId != null && group.ListDirectorySourceId.Count > 0)
                        {
                            group.DirectorySourceId = group.ListDirectorySourceId[0];
                            changedDictionary = true;
                        }
                    }
                    // Any non-null list is cleared, even an empty one, which alone triggers a
                    // save.
                    if (group.ListDirectorySourceId != null)
                    {
                        group.ListDirectorySourceId = null;
                        changedList = true;
                    }
                    // Sync status is reset only when the single source was newly set from the
                    // list.
                    if (changedDictionary)
                    {
                        group.SyncStatus = "[]";
                        group.LastModified = DateTime.Now;
                    }
                    if (changedList || changedDictionary)
                    {
                        if (!GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId))
                        {
                            aud.Error("[ConfigsToGroupsMigration] Update multidirectory license group failed:" + group.Id);
                        }
                    }
                }
            }
        }
    }
}
