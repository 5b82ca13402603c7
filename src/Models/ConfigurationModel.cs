using ValraNix.API.Entities;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Group = ValraNix.API.Entities.Group;
using valranix.Services.security;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Singleton data-access model for configurations. It also holds the migration helpers that
    /// move flat directory-source fields into listConfigurationDS and copy settings between
    /// configurations and groups.
    /// </summary>
    public class ConfigurationModel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IMongoContext _context;
        private static ConfigurationModel _instance;
        private static FilterDefinitionBuilder<Configuration> filterBuilder = Builders<Configuration>.Filter;


        private ConfigurationModel()
        {
            _context = new MongoContext();
        }

        /// <summary>
        /// Return a singleton of ConfigurationModel.
        /// </summary>
        /// <returns>A singleton of ConfigurationModel</returns>
        public static ConfigurationModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ConfigurationModel();
            }
            return _instance;
        }

        /// <summary>
        /// Sets the credentials if there are directory sources credentials and config is oudated.
        /// </summary>
        /// <param name="c">The configuration</param>
        private void SetDirectorySourceCredentials(Configuration c)
        {
            // A "cucm" source type counts as a directory source even without an id. The comparison
            // is case-sensitive.
            bool isCucm = c.DirectorySourceType != null && c.DirectorySourceType.Equals("cucm");
            // An empty DirectorySourceId is treated the same as no id.
            bool hasId = c.DirectorySourceId != null && !c.DirectorySourceId.Equals("");
            //Checks if there is a directory source to continue with the process
            if (isCucm || hasId)
            {
                if (c.listConfigurationDS == null)
                {
                    c.listConfigurationDS = new List<ConfigurationDS>();
                }

                bool exists = false;

                //Checks against the ConfigurationDS to find that directory source
                for (int i = 0; i < c.listConfigurationDS.Count; i++)
                {
                    if (hasId && c.DirectorySourceId.Equals(c.listConfigurationDS[i].DirectorySourceId))
                    {
                        exists = true;
                    }
                    else if (isCucm && c.DirectorySourceType.Equals(c.listConfigurationDS[i].DirectorySourceType))
                    {
                        exists = true;
                    }
                }

                //Depending if it has to be created a new entry or not, it will perform in a different way.
                if (!exists)
                {
                    // No matching entry, so the flat fields are copied into a new list entry and
                    // then cleared.
                    CreateDirectorySource(c);
                }
                else//The same entry exists so modify it
                {
                    // An entry already exists, so it is left as stored. The flat values are only
                    // cleared, not merged into it.
                    ModifyDirectorySource(c);
                }
            }
        }

        /// <summary>
        /// Sets the credentials if there are directory sources credentials and config is oudated for multiple directory configurations
        /// </summary>
        /// <param name="c">The configuration</param>
        private void SetDirectorySourceCredentials(List<Configuration> c)
        {
            for (int x = 0; x < c.Count; x++)
            {
                //Checks if the directory source id is empty to continue with the process
                if (c[x].DirectorySourceId != null && c[x].DirectorySourceId.Equals(""))
                {
                    if (c[x].listConfigurationDS == null)
                    {
                        c[x].listConfigurationDS = new List<ConfigurationDS>();
                    }

                    bool isSame = false;

                    //Checks against the ConfigurationDS to find that DirectorySourceId
                    for (int i = 0; i < c[x].listConfigurationDS.Count; i++)
                    {
                        if (c[x].DirectorySourceId.Equals(c[x].listConfigurationDS[i].DirectorySourceId))
                        {
                            isSame = true;
                            break;
                        }
                    }

                    //Depending if it has to be created a new entry or not, it will perform in a different way.
                    if (!isSame)
                    {
                        CreateDirectorySource(c[x]);
                    }
                    else//The same entry exists so modify it
                    {
                        ModifyDirectorySource(c[x]);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new directory source in the config.
        /// </summary>
        /// <param name="c">The configuration</param>
        private void CreateDirectorySource(Configuration c)
        {
            // Copies every flat directory-source field into a new entry appended to
            // listConfigurationDS. The list must already be non-null, which the callers ensure.
            ConfigurationDS NewConfigurationDS = new ConfigurationDS();

            NewConfigurationDS.DirectorySourceUsername = c.DirectorySourceUsername;
            NewConfigurationDS.DirectorySourcePassword = c.DirectorySourcePassword;
            NewConfigurationDS.DirectorySourceConnectionString = c.DirectorySourceConnectionString;
            NewConfigurationDS.DirectorySourceLDAPConnectionString = c.DirectorySourceLDAPConnectionString;
            NewConfigurationDS.DirectorySourceLDAPBasedn = c.DirectorySourceLDAPBasedn;
            NewConfigurationDS.DirectorySourceLDAPSearchFilter = c.DirectorySourceLDAPSearchFilter;
            NewConfigurationDS.DirectorySourceLDAPFieldMapping = c.DirectorySourceLDAPFieldMapping;
            NewConfigurationDS.DirectorySourceLDAPProtocol = c.DirectorySourceLDAPProtocol;
            NewConfigurationDS.DirectorySourceLDAPServer = c.DirectorySourceLDAPServer;
            NewConfigurationDS.DirectorySourceLDAPPort = c.DirectorySourceLDAPPort;
            NewConfigurationDS.DirectorySourceLDAPRoot = c.DirectorySourceLDAPRoot;
            NewConfigurationDS.DirectorySourceRemoteCSVPath = c.DirectorySourceRemoteCSVPath;
            NewConfigurationDS.DirectorySourceLDAPAuthMethod = c.DirectorySourceLDAPAuthMethod;
            NewConfigurationDS.DirectorySourceLDAPUsername = c.DirectorySourceLDAPUsername;
            NewConfigurationDS.DirectorySourceLDAPPassword = c.DirectorySourceLDAPPassword;
            NewConfigurationDS.DirectorySourceId = c.DirectorySourceId;
            NewConfigurationDS.DirectorySourceType = c.DirectorySourceType;
            NewConfigurationDS.DirectorySourceAuthMethod = c.DirectorySourceAuthMethod;
            NewConfigurationDS.DirectorySourceSearchFilter = c.DirectorySourceSearchFilter;
            NewConfigurationDS.DirectorySourceFieldMapping = c.DirectorySourceFieldMapping;
            NewConfigurationDS.DirectorySourceUDSUrl = c.DirectorySourceUDSUrl;
            NewConfigurationDS.DirectorySourceUseSameSettingsAsConfig = c.DirectorySourceUseSameSettingsAsConfig;
            NewConfigurationDS.DirectorySourceCUCM_Username = c.DirectorySourceCUCM_Username;
            NewConfigurationDS.DirectorySourceCUCM_Password = c.DirectorySourceCUCM_Password;
            NewConfigurationDS.DirectorySourceCUCM_Server_1 = c.DirectorySourceCUCM_Server_1;
            NewConfigurationDS.DirectorySourceCUCM_Server_2 = c.DirectorySourceCUCM_Server_2;
            NewConfigurationDS.DirectorySourceCUCM_Server_3 = c.DirectorySourceCUCM_Server_3;
            c.listConfigurationDS.Add(NewConfigurationDS);

            // Clearing must come after the copy. In the other order the new entry would receive
            // only nulls.
            ModifyDirectorySource(c);
        }

        /// <summary>
        /// Clears the old directory source settings in the config.
        /// </summary>
        /// <param name="c">The configuration</param>
        private void ModifyDirectorySource(Configuration c)
        {
            // DirectorySourceId is not reset here, so the config keeps pointing at its source.
            // Every other flat directory field is emptied.
            c.DirectorySourceType = null;
            c.DirectorySourceUsername = null;
            c.DirectorySourcePassword = null;
            c.DirectorySourceConnectionString = null;
            c.DirectorySourceLDAPConnectionString = null;
            c.DirectorySourceLDAPBasedn = null;
            c.DirectorySourceLDAPSearchFilter = null;
            c.DirectorySourceLDAPFieldMapping = null;
            c.DirectorySourceLDAPProtocol = null;
            c.DirectorySourceLDAPServer = null;
            c.DirectorySourceLDAPPort = null;
            c.DirectorySourceLDAPRoot = null;
            c.DirectorySourceRemoteCSVPath = null;
            c.DirectorySourceLDAPAuthMethod = null;
            c.DirectorySourceLDAPUsername = null;
            c.DirectorySourceLDAPPassword = null;
            c.DirectorySourceAuthMethod = null;
            c.DirectorySourceSearchFilter = null;
            c.DirectorySourceFieldMapping = null;
            c.DirectorySourceUDSUrl = null;
            // This flag is a bool, so it is reset to false rather than null.
            c.DirectorySourceUseSameSettingsAsConfig = false;
            c.DirectorySourceCUCM_Username = null;
            c.DirectorySourceCUCM_Password = null;
            c.DirectorySourceCUCM_Server_1 = null;
            c.DirectorySourceCUCM_Server_2 = null;
            c.DirectorySourceCUCM_Server_3 = null;
        }

        /// <summary>
        /// For migration, it checks out if there's any configurations with old directory settings and then moves them into a new one.
        /// </summary>
        public void MigrationMultiDirectory()
        {
            // Configurations are processed oldest LastModified first.
            List<Configuration> configs = _context.Configurations.Find(conf => true).SortBy(conf => conf.LastModified).ToList();
            if (configs != null)
            {
                for (int i = 0; i < configs.Count; i++)
                {
                    Configuration c = configs[i];
                    bool success = false;
                    try
                    {
                        SetDirectorySourceCredentials(c);
                        // Stamping LastModified moves each migrated configuration to the end of
                        // the LastModified ordering used by the listing queries.
                        c.LastModified = DateTime.UtcNow;
                        // Replaced as is, keyed by Id. Passwords are not re-encrypted on this
                        // path.
                        ReplaceOneResult result = _context.Configurations.ReplaceOne(x => x.Id.Equals(c.Id), c, new UpdateOptions { IsUpsert = true });
                        // Success means the stored document was modified. If an exception is
                        // thrown, success stays false, so both error messages are logged.
                        success = result.ModifiedCount >= 1;
                    }
                    catch (Exception e)
                    {
                        log.Error("Error getting configurations from db in MigrationMultiDirectory()" + e.Message + " - " + e.Source);
                    }
                    // A failing configuration is logged and the loop continues with the rest.
                    if (!success)
                    {
                        log.Error("The configuration setting for multidirectory couldnt be set in the DB for the server " + c.Id + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of all configurations in the mongodb.
        /// </summary>
        /// <returns>A list with configurations.</returns>
        public IList<Configuration> GetConfigurations()
        {
            // Ordered oldest LastModified first.
            List<Configuration> config = _context.Configurations.Find(c => true).SortBy(c => c.LastModified).ToList();
            return config;
        }

        /// <summary>
        /// Gets a list of configurations by tenant id in the mongodb.
        /// </summary>
        /// <param name="tenantId">tenantId assigned to the configurations</param>
        /// <returns>A list with configurations.</returns>
        public IList<Configuration> GetConfigurationsByTenantId(String tenantId)
        {
            var builder = new FilterDefinitionBuilder<Configuration>();
            // Filters on the stored element name "tenantId", not the C# property name.
            FilterDefinition<Configuration> filter = builder.Eq("tenantId", tenantId);
            List<Configuration> config = _context.Configurations.Find(filter).ToList();
            return config;
        }

        /// <summary>
        /// Gets a list of configurations filtered (offset, max and tenantId) in the mongodb.
        /// </summary>
        /// <param name="offset">Number of items avoided in the query from the First Item of the list.</param>
        /// <param name="max">Max number of items to retrieve.</param>
        /// <param name="tenantId">tenantId assigned to the configurations</param>
        /// <returns>A list with configurations.</returns>
        public Page<ConfigurationView> GetSelectedConfigurations(int offset, int max, string tenantId)
        {
            // The count uses the same tenant filter as the page query but ignores offset and max,
            // so TotalItems is the tenant's full total.
            long totalItemsAmount = _context.Configurations.Find(conf => conf.TenantId == tenantId).Count();
            // MongoDB applies skip before limit whatever the call order here. With offset 20 and
            // max 10, this returns the 21st to 30th configurations by LastModified. A max of 0
            // means no limit.
            List<Configuration> config = _context.Configurations.Find(conf => conf.TenantId == tenantId).SortBy(conf => conf.LastModified).Limit(max).Skip(offset).ToList();

            // fills configurationView items in the object to be returned as json
            List<ConfigurationView> retrievedItems = CopyIntoConfigurationView(config, tenantId);
            Page<ConfigurationView> retrievedPage = new Page<ConfigurationView>();

            // set those items into the current page items
            retrievedPage.Items = retrievedItems;

            // set the number of possible items retrieved by the query DDBB regardless of the offset as the total number
            retrievedPage.TotalItems = (int)totalItemsAmount;

            // set the maximum possible value of items to be retrieved as the configured one
            retrievedPage.CurrentMax = max;

            // set the offset values the provided
            retrievedPage.CurrentOffset = offset;

            return retrievedPage;
        }
        /// <summary>
        /// Gets a list of all configurations in the mongodb.
        /// </summary>
        /// <returns>A list with configurations.</returns>
        public IList<Configuration> GetAllConfigurations()
        {
            List<Configuration> config = _context.Configurations.Find(c => true).ToList();
            return config;
        }

        /// <summary>
        /// Copies the configuration objects into a new one that can hold the group list for their user
        /// </summary>
        /// <param name="config">the configurations to be copied</param>
        /// <param name="tenantId">the tenant of the configurations</param>
        /// <returns>The list of configuration views.</returns>
        private static List<ConfigurationView> CopyIntoConfigurationView(List<Configuration> config, String tenantId)
        {
            List<ConfigurationView> list = new List<ConfigurationView>();
            foreach (Configuration conf in config)
            {
                ConfigurationView confView = new ConfigurationView();
                confView.Name = conf.Name;
                confView.Id = conf.Id;
                confView.Description = conf.Description;
                confView.Groups = new List<BaseEntity>();
                confView.SyncStatus = conf.SyncStatus;
                confView.LastSync = conf.LastSync;
                confView.Groups = GroupModel.GetInstance().GetGroupsFromConfig(confView.Id, tenantId).ToList();

                list.Add(confView);
            }

            return list;
        }

        /// <summary>
        /// Gets a specific configuration.
        /// </summary>
        /// <param name="id">Id of the configuration.</param>
        /// <returns>Returns a configuration. </returns>
        public Configuration GetConfiguration(String id)
        {
            Configuration configuration = new Configuration();
            try
            {
                // Single() throws InvalidOperationException for zero matches and for more than
                // one. Both cases return null, as does a null argument.
                configuration = _context.Configurations.Find(x => x.Id.Equals(id)).Single();
            }
            catch (ArgumentNullException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            return configuration;
        }

        /// <summary>
        /// Search for a specific configuration with maching the search.
        /// </summary>
        /// <param name="query">Name the name of the configuration.</param>
        /// <param name="offset">offset position of the returned configurations based on the max configurations.</param>
        /// <param name="max">max configurations returned.</param>
        /// <param name="tenantId">tenantId assigned to the configurations.</param>
        /// <returns>Returns a configuration. </returns>
        public Page<ConfigurationView> Search(String query, int offset, int max, string tenantId)
        {
            // query is passed by ref, so its value may change here. The returned regex is what the
            // filters use.
            Regex regex = SearchService.TuneUpSearchString(ref query);

            FilterDefinition<Configuration> nameFilter = Builders<Configuration>.Filter.Regex("name", new BsonRegularExpression(regex));
            FilterDefinition<Configuration> descriptionFilter = Builders<Configuration>.Filter.Regex("description", new BsonRegularExpression(regex));
            FilterDefinition<Configuration> tenantFilter = Builders<Configuration>.Filter.Eq("tenantId", tenantId);

            // Matches name or description against the regex, restricted to the tenant. Skip and
            // limit behave as in GetSelectedConfigurations.
            List<Configuration> config = _context.Configurations.Find(filterBuilder.And(filterBuilder.Or(nameFilter, descriptionFilter), tenantFilter)).SortBy(conf => conf.LastModified).Limit(max).Skip(offset).ToList();

            int totalItems = config.Count();

            List<ConfigurationView> retrievedItems = CopyIntoConfigurationView(config, tenantId);
            Page<ConfigurationView> retrievedPage = new Page<ConfigurationView>();

            // set those items into the current page items
            retrievedPage.Items = retrievedItems;

            // set the number of items retrieved by the query DDBB as the total number
            retrievedPage.TotalItems = totalItems;

            return retrievedPage;
        }

        /// <summary>
        /// Search for a specific configuration with maching the search.
        /// </summary>
        /// <param name="axlServer">searching axl server.</param>
        /// <param name="cucmServer">searching cucm server.</param>
        /// <param name="directorySourceId">searching directory source id.</param>
        /// <param name="tenantId">The tenantId.</param>
        /// <returns>Returns a configuration. </returns>
        public Configuration GetConfigurationByIpServerAndDirectorySourceId(String axlServer, String cucmServer, String directorySourceId, String tenantId)
        {
            Configuration configuration = new Configuration();
            try
            {
                // The dotted path matches when any entry of listConfigurationDS has this
                // directorySourceId. No match, or any other error, returns null.
                configuration = _context.Configurations.Find(filterBuilder.And(filterBuilder.Eq("ipToUseForAxlCUCM", axlServer), filterBuilder.Eq("ipToUseForCUCMCalls", cucmServer), filterBuilder.Eq("listConfigurationDS.directorySourceId", directorySourceId), filterBuilder.Eq("tenantId", tenantId))).First();
            }
            catch
            {
                return null;
            }

            return configuration;
        }

        /// <summary>
        /// Checks a configuration name.
        /// </summary>
        /// <param name="name">Name of the configuration.</param>
        /// <param name="tenantId">tenantId assigned to the configurations</param>
        /// <returns>Returns true if there is a configuration with that name for the tenant, otherwise returns false. </returns>
        public Boolean ValidateConfigurationName(String name, String tenantId)
        {
            Boolean valid = false;
            Configuration conf = null;
            try
            {
                // First() throws when nothing matches, giving false. Any other exception also ends
                // as false.
                conf = _context.Configurations.Find(filterBuilder.And(filterBuilder.Eq("name", name), filterBuilder.Eq("tenantId", tenantId))).First();
            }
            catch
            {
                //There's nothing with that name
                return valid;
            }

            if (conf != null)
            {
                valid = true; //There's something with that name
            }

            return valid;
        }

        /// <summary>
        /// Returns the number of configs that uses one of the given ips as axl or cucm server
        /// Used to show a warning before saving a config with this same servers
        /// </summary>
        /// <param name="config">The configuration to check.</param>
        /// <returns>The number of configs that have the same IPs as AXL/CUCM server</returns>
        public int AreThereTwoConfigsSameAxlUrlOrCucmUrl(Configuration config)
        {
            // Only non-null server values are collected. AXL and CUCM addresses are pooled, so an
            // AXL address that appears in another configuration's CUCM field also counts.
            var ipsToCheck = new BsonArray();
            if (config.AxlServer1 != null)
            {
                ipsToCheck.Add(config.AxlServer1);
            }
            if (config.AxlServer2 != null)
            {
                ipsToCheck.Add(config.AxlServer2);
            }
            if (config.AxlServer3 != null)
            {
                ipsToCheck.Add(config.AxlServer3);
            }
            if (config.CucmServer1 != null)
            {
                ipsToCheck.Add(config.CucmServer1);
            }
            if (config.CucmServer2 != null)
            {
                ipsToCheck.Add(config.CucmServer2);
            }
            if (config.CucmServer3 != null)
            {
                ipsToCheck.Add(config.CucmServer3);
            }

            try
            {
                var builder = new FilterDefinitionBuilder<Configuration>();
                // A configuration already stored with one of these addresses counts itself, so
                // checking an existing configuration gives at least 1. With no addresses at all,
                // $in on an empty array matches nothing and the result is 0.
                FilterDefinition<Configuration> filter = builder.And(builder.Or(builder.In("axlServer1", ipsToCheck),
                    builder.In("axlServer2", ipsToCheck), builder.In("axlServer3", ipsToCheck),
                    builder.In("cucmServer1", ipsToCheck), builder.In("cucmServer2", ipsToCheck),
                    builder.In("cucmServer3", ipsToCheck)), builder.Eq("tenantId", config.TenantId));
                List<Configuration> configList = _context.Configurations.Find(filter).ToList();

                return configList.Count;
            }
            catch
            {
                // A query error returns 0, the same as finding no other configurations.
                return 0;
            }
        }

        /// <summary>
        /// Search for a specific configuration with maching the search.
        /// </summary>
        /// <param name="csvName">Name of the CSV of the configuration.</param>
        /// <returns>True if already exists. False if not</returns>
        public Boolean ExistConfigurationByCSV(String csvName)
        {
            Configuration existingConfiguration = new Configuration();
            try
            {
                // This lookup is not filtered by tenant. No match returns false.
                existingConfiguration = _context.Configurations.Find(x => x.CsvName.Equals(csvName)).First();
            }
            catch (ArgumentNullException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            if (existingConfiguration != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Add a new configuration to the mongodb. If the system can't add it, a exception is thrown.
        /// </summary>
        /// <param name="item">The configuration to be added.</param>
        /// <param name="tenantId">The tenant to be added.</param>
        /// <returns>Returns the configuration added. </returns>
        public Configuration AddConfiguration(Configuration item, string tenantId)
        {
            // The id, timestamp and tenant are set here, and passwords are encrypted before the
            // insert, so the stored values are ciphertext.
            item.Id = ObjectId.GenerateNewId().ToString();
            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;
            EncryptPassword(item);
            _context.Configurations.InsertOne(item);
            return item;
        }

        /// <summary>
        /// Encrypt all the passwords of the configuration before update it to mongodb if necessary
        /// </summary>
        /// <param name="c">The configuration.</param>
        /// <param name="oldConfig">The old configuration.</param> 
        private static void EncryptPassword(Configuration c, Configuration oldConfig)
        {
            // Encrypt the passwords.
            if (c.CucmApplicationPassword != null && c.CucmApplicationPassword != oldConfig.CucmApplicationPassword)
                c.CucmApplicationPassword = EncryptProxy.Encrypt(c.CucmApplicationPassword);
            if (c.AxlServicePassword != null && c.AxlServicePassword != oldConfig.AxlServicePassword)
                c.AxlServicePassword = EncryptProxy.Encrypt(c.AxlServicePassword);
            if (c.listConfigurationDS != null && c.listConfigurationDS.Count > 0)
            {
                for (int x = 0; x < c.listConfigurationDS.Count; x++)
                {
                    // Directory sources are paired with old ones by DirectorySourceId. An idx of
                    // -1 means the old configuration has no entry with that id.
                    int idx = -1;
                    for (int i = 0; oldConfig.listConfigurationDS != null && i < oldConfig.listConfigurationDS.Count; i++)
                    {
                        if (c.listConfigurationDS[x].DirectorySourceId != oldConfig.listConfigurationDS[i].DirectorySourceId)
                        {
                            continue;
                        }
                        idx = i;
                        break;
                    }

                    // Change password in configuration It's different
                    if (idx != -1)
                    {
                        if (c.listConfigurationDS[x].DirectorySourceLDAPPassword != null)
                            if (c.listConfigurationDS[x].DirectorySourceLDAPPassword != oldConfig.listConfigurationDS[idx].DirectorySourceLDAPPassword)
                            {
                                c.listConfigurationDS[x].DirectorySourceLDAPPassword = EncryptProxy.Encrypt(c.listConfigurationDS[x].DirectorySourceLDAPPassword);
                            }
                    }
                    // A directory source the old configuration did not have: its password is new
                    else if (c.listConfigurationDS[x].DirectorySourceLDAPPassword != null)
                        c.listConfigurationDS[x].DirectorySourceLDAPPassword = EncryptProxy.Encrypt(c.listConfigurationDS[x].DirectorySourceLDAPPassword);
                }
            }
            // The same keep-if-unchanged rule applies to the remaining passwords.
            if (c.ExchangePassword != null)
                if (c.ExchangePassword != oldConfig.ExchangePassword)
                    c.ExchangePassword = EncryptProxy.Encrypt(c.ExchangePassword);
            if (c.QueuePassword != null)
                if (c.QueuePassword != oldConfig.QueuePassword)
                    c.QueuePassword = EncryptProxy.Encrypt(c.QueuePassword);
            if (c.SettingsNewPassword != null)
                if (c.SettingsNewPassword != oldConfig.SettingsNewPassword)
                    c.SettingsNewPassword = EncryptProxy.Encrypt(c.SettingsNewPassword);
        }

        /// <summary>
        /// Encrypt all the passwords of the configuration before add it to mongodb if necessary
        /// </summary>
        /// <param name="c">The configuration.</param>
        private static void EncryptPassword(Configuration c)
        {
            // Encrypt the passwords.

            if (c.CucmApplicationPassword != null)
                c.CucmApplicationPassword = EncryptProxy.Encrypt(c.CucmApplicationPassword);
            if (c.AxlServicePassword != null)
                c.AxlServicePassword = EncryptProxy.Encrypt(c.AxlServicePassword);
            if (c.listConfigurationDS != null && c.listConfigurationDS.Count > 0)
            {
                for (int x = 0; x < c.listConfigurationDS.Count; x++)
                {
                    if (c.listConfigurationDS[x].DirectorySourceLDAPPassword != null)
                        c.listConfigurationDS[x].DirectorySourceLDAPPassword = EncryptProxy.Encrypt(c.listConfigurationDS[x].DirectorySourceLDAPPassword);
                }
            }
            if (c.ExchangePassword != null)
                c.ExchangePassword = EncryptProxy.Encrypt(c.ExchangePassword);
            if (c.QueuePassword != null)
                c.QueuePassword = EncryptProxy.Encrypt(c.QueuePassword);
            if (c.SettingsNewPassword != null)
                c.SettingsNewPassword = EncryptProxy.Encrypt(c.SettingsNewPassword);
        }

        /// <summary>
        /// Removes the configuration from mongodb.
        /// </summary>
        /// <param name="id">Id of the configuration.</param>
        /// <param name="tenantId">tenantId of the caller; a configuration of another tenant is not removed.</param>
        /// <returns>Returns true if the configuration is removed succesfully, otherwise returns false. </returns>
        public Boolean RemoveConfiguration(String id, String tenantId)    
        {
            // A configuration with no TenantId matches any caller. Otherwise only the owning
            // tenant can delete it.
            var removeResult = _context.Configurations.DeleteOne(x => x.Id == id && (x.TenantId == null || x.TenantId == tenantId));
            return removeResult.DeletedCount == 1;
        }

        /// <summary>
        /// Update the desired configuration from the mongodb.
        /// </summary>
        /// <param name="id">Id of the configuration, necessary to select the configuration to update.</param>
        /// <param name="item">Configuration to update.</param>
        /// <param name="tenantId">tenantId assigned to a configuration.</param>
        /// <returns>Returns true if the configuration is updated succesfully, otherwise returns false. </returns>
        public Boolean UpdateConfiguration(string id, Configuration item, string tenantId)
        {
            // The stored configuration is fetched both for the ownership check and as the baseline
            // for deciding which passwords are new.
            item.LastModified = DateTime.UtcNow;

            // Get old Configuration
            Configuration oldConfig = GetConfiguration(id);
            // Replace One
            if (oldConfig == null || oldConfig.TenantId == null || oldConfig.TenantId == tenantId) 
            { 
                // Encrypt Password
                if (oldConfig != null)
                {
                    EncryptPassword(item, oldConfig);
                }
                else
                {
                    // No stored configuration, so the replace upserts a new document and every
                    // password is encrypted.
                    EncryptPassword(item);
                }
                item.TenantId = tenantId;
                // IpToUseForAxlCUCM is always derived from AxlServer1 on update. Any value the
                // caller sent is overwritten.
                item.IpToUseForAxlCUCM = item.AxlServer1;
                var result = _context.Configurations.ReplaceOne(x => x.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
                return result.ModifiedCount == 1;
            }
            log.Debug("tenantId must be same");
            return false;
        }

        /// <summary>
        /// For migration, copies the settings of a configuration in old format into a group
        /// </summary>
        /// <param name="c">the configuration in old format</param>
        /// <param name="g">the group that will be generated with the configuration in old format data</param>
        public void MigrationCopyConfigIntoGroup(Configuration c, Group g)
        {
            // With a list, its ids go into ListDirectorySourceId and g.DirectorySourceId is left
            // untouched. Without one, the single flat id is copied and ListDirectorySourceId ends
            // up empty.
            List<string> strings = new List<string>();

            if (c.listConfigurationDS != null)
            {
                for (int i = 0; i < c.listConfigurationDS.Count; i++)
                {
                    strings.Add(c.listConfigurationDS[i].DirectorySourceId);
                }
            }
            else
            {
                g.DirectorySourceId = c.DirectorySourceId;
            }

            g.ListDirectorySourceId = strings;

            // Exchange settings are overwritten from the configuration unconditionally.
            g.ExchangePassword = c.ExchangePassword;
            g.ExchangeVersion = c.ExchangeVersion;
            g.DirRules = c.DirRules;
            g.ExchangeUserID = c.ExchangeUserID;
            g.ExchangeURL = c.ExchangeURL;

            // Queue settings and the voicemail transfer prefix and pilot number keep the group's
            // value when it is non-empty, and take the configuration's value otherwise.
            g.QueueServerURL = string.IsNullOrEmpty(g.QueueServerURL) ? c.QueueServerURL : g.QueueServerURL;
            g.QueueUsername = string.IsNullOrEmpty(g.QueueUsername) ? c.QueueUsername : g.QueueUsername;
            g.QueuePassword = string.IsNullOrEmpty(g.QueuePassword) ? c.QueuePassword : g.QueuePassword;
            g.QueueHuntPilotNumbers = string.IsNullOrEmpty(g.QueueHuntPilotNumbers) ? c.QueueHuntPilotNumbers : g.QueueHuntPilotNumbers;

            g.VoicemailTransferPrefix = string.IsNullOrEmpty(g.VoicemailTransferPrefix) ? c.VoicemailTransferPrefix : g.VoicemailTransferPrefix;
            g.VoicemailPilotNumber = string.IsNullOrEmpty(g.VoicemailPilotNumber) ? c.VoicemailPilotNumber : g.VoicemailPilotNumber;
            g.VoicemailAllowedParkingPartition = string.IsNullOrEmpty(g.VoicemailAllowedParkingPartition) ? g.VoicemailAllowedParkingPartition : c.VoicemailAllowedParkingPartition;
            g.PartitionConfigurationAllowedPartitions = string.IsNullOrEmpty(g.PartitionConfigurationAllowedPartitions) ? g.PartitionConfigurationAllowedPartitions : c.PartitionConfigurationAllowedPartitions;
            // From here on every setting is overwritten from the configuration.
            g.UserParamDisplayedSpeedDialsLimit = c.UserParamDisplayedSpeedDialsLimit;
            g.UserParamAxlRequestChunkSize = c.UserParamAxlRequestChunkSize;
            g.UserParamDisplayedDirectoriesLimit = c.UserParamDisplayedDirectoriesLimit;
            g.UserParamParkedCallWarningAfter = c.UserParamParkedCallWarningAfter;
            g.UserParamDisplayedCallHistoryLimit = c.UserParamDisplayedCallHistoryLimit;
            g.UserParamCallHoldTimeErrorAfter = c.UserParamCallHoldTimeErrorAfter;
            g.UserParamApplicationAutoFocus = c.UserParamApplicationAutoFocus;
            g.DisableHLOGButton = c.DisableHLOGButton;
            g.UserParamEnableDebugLogging = c.UserParamEnableDebugLogging;
            g.HLogInterval = c.HLogInterval;
            g.EnableReporting = c.EnableReporting;
            g.DeviceSelection = c.DeviceSelection;
            g.CacheDirectory = c.CacheDirectory;
            g.UserParamCallHoldTimeWarningAfter = c.UserParamCallHoldTimeWarningAfter;
            g.BlindTransfer = c.BlindTransfer;
            g.DeviceList = c.DeviceList;
            g.UserParamNotesRetentionTime = c.UserParamNotesRetentionTime;
            g.UserParamParkedCallErrorAfter = c.UserParamParkedCallErrorAfter;
        }

        /// <summary>
        /// For migration, we set the null attributes to delete them from document to save space
        /// </summary>
        /// <param name="config">the configuration to clean</param>
        public void MigrationCleanConfigsUnneededFields(Configuration config)
        {
            // Only the fields listed here are carried over. Everything else is left at its
            // default, so the replace below drops it from the stored document, including
            // listConfigurationDS and the group-level settings.
            Configuration newConfig = new Configuration();
            newConfig.AxlServer3 = config.AxlServer3;
            newConfig.CucmServer1 = config.CucmServer1;
            newConfig.CucmApplicationPassword = config.CucmApplicationPassword;
            newConfig.SettingsNewPassword = config.SettingsNewPassword;
            newConfig.IsConsoleManageByServer = config.IsConsoleManageByServer;
            newConfig.AxlServicePassword = config.AxlServicePassword;
            newConfig.AxlServer2 = config.AxlServer2;
            newConfig.Name = config.Name;
            newConfig.CucmNatAddress = config.CucmNatAddress;
            newConfig.CucmApplicationUsername = config.CucmApplicationUsername;
            newConfig.Id = config.Id;
            newConfig.AxlServer1 = config.AxlServer1;
            newConfig.CucmServer3 = config.CucmServer3;
            newConfig.AxlServiceUsername = config.AxlServiceUsername;
            newConfig.CucmNatAddress2 = config.CucmNatAddress2;
            newConfig.CucmServer2 = config.CucmServer2;
            newConfig.Description = config.Description;
            newConfig.TenantId = config.TenantId;
            newConfig.ValraNixIp = config.ValraNixIp;
            newConfig.CucmNatAddress3 = config.CucmNatAddress3;
            // Reassigning the parameter does not change the caller's object. The caller's
            // configuration still holds the old fields.
            config = newConfig;
            // The passwords are copied exactly as stored, so EncryptPassword sees them as
            // unchanged and does not encrypt them a second time.
            UpdateConfiguration(config.Id, config, config.TenantId);
        }

        /// <summary>
        /// Copies the group into config.
        /// </summary>
        /// <param name="group">the group</param>
        /// <param name="config">the configuration</param>
        /// <param name="isMultiDirectoryEnabled">if the server has multi directory setting enabled</param>
        public void CopyGroupIntoConfig(Group group, Configuration config, bool isMultiDirectoryEnabled)
        {       
            List<ConfigurationDS> list = new List<ConfigurationDS>();

            // Multi-directory: one entry per group id, with only the id set. A null or empty id
            // list yields an empty list.
            if (isMultiDirectoryEnabled)
            {
                if (group.ListDirectorySourceId != null)
                {
                    if (group.ListDirectorySourceId.Count > 0)
                    {
                        for (int i = 0; i < group.ListDirectorySourceId.Count; i++)
                        {
                            ConfigurationDS configurationDS = new ConfigurationDS();
                            configurationDS.DirectorySourceId = group.ListDirectorySourceId[i];
                            list.Add(configurationDS);
                        }
                    }
                }
            }
            else
            {
                // Single directory: exactly one entry, even when group.DirectorySourceId is null.
                ConfigurationDS configurationDS = new ConfigurationDS();
                configurationDS.DirectorySourceId = group.DirectorySourceId;
                list.Add(configurationDS);
            }

            // Replaces every existing entry, so credentials stored in the old entries are dropped.
            config.listConfigurationDS = list;

            config.ExchangePassword = group.ExchangePassword;
            config.ExchangeVersion = group.ExchangeVersion;
            config.DirRules = group.DirRules;
            config.ExchangeUserID = group.ExchangeUserID;
            config.ExchangeURL = group.ExchangeURL;
            
            config.QueueServerURL = group.QueueServerURL;
            config.QueueUsername = group.QueueUsername;
            config.QueuePassword = group.QueuePassword;
            config.QueueHuntPilotNumbers = group.QueueHuntPilotNumbers;
            config.VoicemailTransferPrefix = group.VoicemailTransferPrefix;

            config.VoicemailPilotNumber = group.VoicemailPilotNumber;
            config.VoicemailAllowedParkingPartition = group.VoicemailAllowedParkingPartition;
            config.PartitionConfigurationAllowedPartitions = group.PartitionConfigurationAllowedPartitions;
            config.UserParamAxlRequestChunkSize = group.UserParamAxlRequestChunkSize;
            config.UserParamDisplayedSpeedDialsLimit = group.UserParamDisplayedSpeedDialsLimit;
            config.UserParamDisplayedDirectoriesLimit = group.UserParamDisplayedDirectoriesLimit;
            config.UserParamParkedCallErrorAfter = group.UserParamParkedCallErrorAfter;
            config.UserParamParkedCallWarningAfter = group.UserParamParkedCallWarningAfter;
            config.UserParamDisplayedCallHistoryLimit = group.UserParamDisplayedCallHistoryLimit;
            config.UserParamCallHoldTimeErrorAfter = group.UserParamCallHoldTimeErrorAfter;
            config.UserParamCallHoldTimeWarningAfter = group.UserParamCallHoldTimeWarningAfter;
            config.UserParamEnableDebugLogging = group.UserParamEnableDebugLogging;
            config.UserParamApplicationAutoFocus = group.UserParamApplicationAutoFocus;
            config.CacheDirectory = group.CacheDirectory;
            config.DisableHLOGButton = group.DisableHLOGButton;
            config.HLogInterval = group.HLogInterval;
            config.UserParamNotesRetentionTime = group.UserParamNotesRetentionTime;
            config.EnableReporting = group.EnableReporting;
            config.BlindTransfer = group.BlindTransfer;
            config.DeviceSelection = group.DeviceSelection;
            config.DeviceList = group.DeviceList;
        }

        /// <summary>
        /// For migration, replaces the configuration as it is, without encrypting its passwords
        /// </summary>
        /// <param name="id">the configuration id to identify it by</param>
        /// <param name="item">the configuration</param>
        public Boolean UpdateConfigurationFromMigration(String id, Configuration item)
        {
            // No encryption, no timestamp and no tenant check. Passwords must already be in stored
            // form, and an unknown id is inserted.
            ReplaceOneResult result = _context.Configurations.ReplaceOne(x => x.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });

            return result.ModifiedCount == 1;
        }
    }
}
