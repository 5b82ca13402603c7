/*
 * Keeps one shared GroupModel that reads, pages, searches, creates, replaces and deletes Group
 * documents through an IMongoContext, and projects them into GroupView or BaseEntity lists for
 * callers. Queue and exchange passwords are encrypted with EncryptProxy before a group is stored;
 * on update a value equal to the stored one is treated as already encrypted and kept. Tenant "1"
 * sees every group when paging and deleting, while other tenants are limited by TenantId. A
 * migration moves the single DirectorySourceId into ListDirectorySourceId, a Quartz job sends sync
 * JSON to another node, and a local file lists the replica servers.
 */
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Services;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Group = ValraNix.API.Entities.Group;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Singleton: the constructor is private, so instances come only from GetInstance, and every
    /// caller shares one MongoContext.
    /// </summary>
    public class GroupModel
    {
        /// <summary>
        /// Created on the first GetInstance call and returned by every later call.
        /// </summary>
        private static GroupModel Current = null;
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created once in the constructor; every query in this class goes through its Groups or
        /// Operators collection.
        /// </summary>
        private IMongoContext context;
        /// <summary>
        /// The string field names passed to these builders must match the stored element names, or
        /// the filters match nothing.
        /// </summary>
        private static readonly FilterDefinitionBuilder<Group> filterBuilder = Builders<Group>.Filter;
        private static readonly FilterDefinitionBuilder<Operator> filterBuilderOp = Builders<Operator>.Filter;
        /// <summary>
        /// Reassigned to the factory's scheduler on every SendSyncToOtherNodeSyncJob call.
        /// </summary>
        public static IScheduler scheduler;

        private GroupModel()
        {
            this.context = new MongoContext();
        }

        /// <summary>
        /// The first call builds the instance and with it the MongoContext; later calls reuse it.
        /// </summary>
        public static GroupModel GetInstance()
        {
            if (Current == null)
                Current = new GroupModel();
            return Current;
        }

        /// <summary>
        /// Folds the single DirectorySourceId into ListDirectorySourceId in memory only, and the
        /// caller persists the result. A null or empty id leaves the group untouched, and a null
        /// list is created first. Example: id "a" with list ["b"] becomes list ["b","a"] and id
        /// null; id "a" with list ["a"] keeps the list and only nulls the id.
        /// </summary>
        private void Migration2DirectoriesForOneConfig(Group group)
        {            
                if (group.DirectorySourceId != null && !group.DirectorySourceId.Equals(""))
                {
                    if (group.ListDirectorySourceId == null)
                        group.ListDirectorySourceId = new List<string>();
                    // Despite the name, true means the id is already in the list, so it must not
                    // be added twice.
                    var addDirectorySource = false;
                    for(var i=0; i<group.ListDirectorySourceId.Count; i++)
                    {                        
                        if (group.DirectorySourceId.Equals(group.ListDirectorySourceId[i]))
                        {
                            addDirectorySource = true;
                        }
                    }
                    if (!addDirectorySource)
                    {
                        AddSourceIdToListSourceId(group);
                    }
                    else
                    {
                        RemoveMigratedSourceId(group);
                    }
                }
        }

        private void AddSourceIdToListSourceId(Group group)
        {
            group.ListDirectorySourceId.Add(group.DirectorySourceId);
            group.DirectorySourceId = null;
        }

        private void RemoveMigratedSourceId(Group group)
        {
            group.DirectorySourceId = null;
        }

        /// <summary>
        /// Loads every group, newest first, migrates those that still carry a DirectorySourceId,
        /// and writes each changed group back. An exception on one group is logged and the loop
        /// moves on, so one bad document does not stop the rest.
        /// </summary>
        public void MigrationMultiDirectory()
        {
            List<Group> groupList = this.context.Groups.Find(g => true).SortByDescending(g => g.LastModified).ToList();
            
            foreach (var g in groupList)
            {
                try
                {
                    if (g.DirectorySourceId != null)
                    {
                            Migration2DirectoriesForOneConfig(g);
                             // A non-empty id has just been added or already sits in the list, so
                             // the count is at least one whenever migration happened.
                             var wasUpdated = g.ListDirectorySourceId.Count >= 1;
                            if(wasUpdated){
                                   g.LastModified = DateTime.UtcNow;
                                   // The replace matches on Id and upserts. An upsert that inserts
                                   // a new document reports ModifiedCount 0, which is logged as an
                                   // error here.
                                   var result = this.context.Groups.ReplaceOne(x => x.Id.Equals(g.Id), g, new UpdateOptions { IsUpsert = true });
                                    if (result.ModifiedCount < 1)
                                    {
                                        log.Error("... CONFIGURATION - Couldn't update group  " + g.Id);
                                    }    
                                }                
                    }
                }
                catch (Exception e)
                {
                    // nothing, keep migrating
                    log.Error("FATAL EXCEPTION RAISED BY LDPROXY >>>> CAN'T MIGRATE " + e.Message + " , Source: "+ e.Source);
                }
            }



        }

        public IList<Group> GetGroups()
        {
            // Returns every group with no tenant filter, sorted by LastModified, newest first.
            return this.context.Groups.Find(g => true).SortByDescending(g => g.LastModified).ToList();
        }

        public IList<Group> GetGroupsWithConfigs()
        {
            // A $ne null filter also excludes documents where ConfigurationId is missing, so only
            // groups tied to a configuration are returned.
            return this.context.Groups.Find(filterBuilder.Ne("ConfigurationId", (string)null)).SortByDescending(g => g.LastModified).ToList();
        }

        /// <summary>
        /// tenantId must be non-null because Equals is called on it. The count and the page come
        /// from two separate queries over the same filter. The server applies skip before limit, so
        /// offset 20 and max 10 return the 21st to 30th newest groups, while TotalItems counts them
        /// all.
        /// </summary>
        public Page<GroupView> GetSelectedGroups(int offset, int max, String tenantId)
        {
            Page<GroupView> resultPage = new Page<GroupView>();
            List<GroupView> lResult = new List<GroupView>();
            long groupCount = 0;
            List<Group> lGroupsDb = new List<Group>();
            if (tenantId.Equals("1"))
            {
                groupCount = this.context.Groups.Find(g => true).Count();
                lGroupsDb= this.context.Groups.Find(g => true).SortByDescending(g => g.LastModified).Limit(max).Skip(offset).ToList();
            }
            else
            {
                 groupCount = this.context.Groups.Find(filterBuilder.Eq("TenantId", tenantId)).Count();
                 lGroupsDb = this.context.Groups.Find(filterBuilder.Eq("TenantId", tenantId)).SortByDescending(g => g.LastModified).Limit(max).Skip(offset).ToList();
            }
            

            resultPage.CurrentOffset = offset;
            // The long count is cast to int for the page model.
            resultPage.TotalItems = (int)groupCount;

           
            buildGroups(lGroupsDb, lResult);
            
            resultPage.CurrentMax = max;
            resultPage.Items = lResult;

            return resultPage;
        }

        /// <summary>
        /// Keeps input order, so the caller's sort survives. Each group costs one configuration
        /// lookup; if the lookup returns null, ConfigurationName is left unset.
        /// </summary>
        private static void buildGroups(List<Group> lGroupsDb, List<GroupView> lResult)
        {
            foreach (var group in lGroupsDb)
            {
                GroupView lGroupView = new GroupView();
                Configuration c = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);
                if (c != null)
                {
                    lGroupView.ConfigurationName = c.Name;
                }
                lGroupView.Id = group.Id;
                lGroupView.Description = group.Description;
                lGroupView.LastModified = group.LastModified;
                lGroupView.Name = group.Name;
                lGroupView.ConfigurationId = group.ConfigurationId;
                lGroupView.LastSync = group.LastSync;
                lGroupView.SyncStatus = group.SyncStatus;

                lResult.Add(lGroupView);
            }
        }

        /// <summary>
        /// TuneUpSearchString takes the query by ref and returns the regex used for both fields.
        /// Results are always restricted to the caller's TenantId; tenant "1" gets no special case
        /// here.
        /// </summary>
        public Page<GroupView> Search(string query, int offset, int max, String tenantId)
        {
            var regex = SearchService.TuneUpSearchString(ref query);
            
            List<GroupView> lResult = new List<GroupView>();
            int lGroupsSize = 0;
            
            var lGroupsDb = this.context.Groups.Find(filterBuilder.And(
                filterBuilder.Or(
                    filterBuilder.Regex("Name", regex),
                    filterBuilder.Regex("TenantId", regex)
                    ),
                filterBuilder.Eq("TenantId", tenantId)
                )).SortByDescending(g => g.LastModified).Limit(max).Skip(offset).ToList();

            
            buildGroups(lGroupsDb, lResult);
            
            // TotalItems is the number of groups on this page, not the number of all matches, and
            // CurrentOffset and CurrentMax stay unset.
            lGroupsSize = lGroupsDb.Count();
            Page<GroupView> resultPage = new Page<GroupView>();
            resultPage.Items = lResult;
            resultPage.TotalItems = lGroupsSize;

            return resultPage;
        }

        /// <summary>
        /// Returns the tenant's groups unpaged, newest first. The count comes from a separate query
        /// that loads the same documents once more.
        /// </summary>
        public Page<GroupView> SearchAll(string tenantId)
            {
                List<GroupView> lResult = new List<GroupView>();
                int lGroupsSize = this.context.Groups.Find(filterBuilder.Eq("TenantId", tenantId)).ToList().Count();

                var lGroupsDb = this.context.Groups.Find(filterBuilder.Eq("TenantId", tenantId)).SortByDescending(g => g.LastModified).ToList();
                
                buildGroups(lGroupsDb, lResult);
                Page<GroupView> resultPage = new Page<GroupView>();
                resultPage.Items = lResult;
                resultPage.TotalItems = lGroupsSize;

                return resultPage;
            }
        

        /// <summary>
        /// First throws InvalidOperationException when nothing matches, so a null result means no
        /// group has this id.
        /// </summary>
        public Group GetGroup(string id)
        {
            Group group = null;
            try
            {
                group = this.context.Groups.Find(filterBuilder.Eq("Id", id)).First();
            }
            catch (ArgumentNullException)
            {
                return null;
            } catch(InvalidOperationException)
            {
                return null;
            }

            return group;
        }

        /// <summary>
        /// Returns only Name, Description and Id for groups that have both this configuration and
        /// this tenant.
        /// </summary>
        public IList<BaseEntity> GetGroupsFromConfig(string confId, string tenantId)
        {            
            var groups = this.context.Groups.Find(filterBuilder.And(
                filterBuilder.Eq("ConfigurationId", confId),
                filterBuilder.Eq("TenantId", tenantId)
                )).ToList();
            BaseEntity groupEntity;
            List<BaseEntity> lResult = new List<BaseEntity>();
            foreach (var group in groups)
            {
                groupEntity = new BaseEntity();
                groupEntity.Name = group.Name;
                groupEntity.Description = group.Description;
                groupEntity.Id = group.Id;
                lResult.Add(groupEntity);
            }
            return lResult;
        }

        public Group GetGroupFromConfigId(string confId)
        {
            // Unlike GetGroup, this does not catch the InvalidOperationException that First throws
            // when no group uses the configuration, and it applies no tenant filter.
            return this.context.Groups.Find(filterBuilder.Eq("ConfigurationId", confId)).First();
        }

        public List<Group> GetGroupsFromConfigId(string confId)
        {
            return this.context.Groups.Find(filterBuilder.Eq("ConfigurationId", confId)).ToList();
        }

        /// <summary>
        /// Same BaseEntity projection as GetGroupsFromConfig, but selected by UpdateId and with no
        /// tenant filter.
        /// </summary>
        public IList<BaseEntity> GetGroupsByUpdate(string updateId)
        {
            var groups = this.context.Groups.Find(filterBuilder.Eq("UpdateId", updateId)).ToList();
            BaseEntity groupEntity;
            List<BaseEntity> lResult = new List<BaseEntity>();
            foreach (var group in groups)
            {
                groupEntity = new BaseEntity();
                groupEntity.Name = group.Name;
                groupEntity.Description = group.Description;
                groupEntity.Id = group.Id;
                lResult.Add(groupEntity);
            }
            return lResult;
        }

        public IList<Group> GetGroupsByUpdateRaw(string updateId)
        {
            var groups = this.context.Groups.Find(filterBuilder.Eq("UpdateId", updateId)).ToList();
            return groups;
        }

        public List<Operator> GetOperatorsInGroupId(string groupId)
        {
            // Operators are linked to a group only through their GroupId field.
            var operators = this.context.Operators.Find(filterBuilderOp.Eq("GroupId", groupId)).ToList();
            return operators;
        }

        /// <summary>
        /// Returns true when the exact name is already used within the tenant. When no group
        /// matches, First throws and the catch returns false, so the null check only runs on a
        /// match. Example: "Sales" existing for tenant "7" gives true for tenant "7" and false for
        /// tenant "8".
        /// </summary>
        public bool ValidateGroupName(string name, String tenantId)
        {
            bool nameTaken = false;
            try
            {
                Group groupGetByName = this.context.Groups.Find(filterBuilder.And(
                    filterBuilder.Eq("Name", name),
                    filterBuilder.Eq("TenantId", tenantId)
                    )).First();
                //If group doesn't exist return false
                if (groupGetByName != null)
                    nameTaken = true;
                return nameTaken;
            }
            catch
            {
                return false;
            }
        }

    

        public IList<Group> GetGroupsFromDSId(string ds)
        {
            // AnyEq matches groups whose ListDirectorySourceId array contains ds; the single
            // DirectorySourceId field is not consulted.
            var groups = this.context.Groups.Find(filterBuilder.AnyEq((dsList) => dsList.ListDirectorySourceId, ds)).ToList();
            return groups;
        }

        public IList<Group> GetGroupsFromFacilityId(string facilityId)
        {
            // Matches groups whose HL7Facilities array contains facilityId.
            var groups = this.context.Groups.Find(filterBuilder.AnyEq((fac) => fac.HL7Facilities, facilityId)).ToList();
            return groups;
        }

        public Group AddGroup(Group item, String tenantId)
        {
            // Any incoming Id is replaced by a new ObjectId string, so callers must read the Id
            // from the returned object.
            item.Id = ObjectId.GenerateNewId().ToString();
            // Encryption happens before the insert, so the stored and the returned passwords are
            // both encrypted values.
            EncryptPasswords(item);
            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;
            this.context.Groups.InsertOne(item);
            return item;
        }

        /// <summary>
        /// Tenants other than "1" may delete only their own groups or groups without a TenantId,
        /// because an equality filter on BsonNull matches both null and missing fields. After the
        /// delete, each operator in the group has its GroupId cleared; the first failed operator
        /// update returns false, but the group stays deleted and earlier operators stay detached.
        /// </summary>
        public bool RemoveGroup(string id, String tenantId)
        {
            var filter = filterBuilder.Eq("Id", id);
            if (!"1".Equals(tenantId))
            {
                filter = filterBuilder.And(
                    filter,
                    filterBuilder.Or(
                        filterBuilder.Eq("TenantId", tenantId),
                        filterBuilder.Eq("TenantId", BsonNull.Value)
                        )
                    );
            }
            // DeleteOne removes at most one document, so a count of zero means the id was not
            // found or not visible to this tenant.
            var res = this.context.Groups.DeleteOne(filter);
            if (res.DeletedCount != 1)
            {
                return false;
            }

            //dissociate from users in this group
            var operatorsInGroup = this.context.Operators.Find(filterBuilderOp.Eq("GroupId", id)).ToList();

            foreach (var op in operatorsInGroup)
            {
                op.GroupId = null;
                if (!OperatorModel.GetInstance().UpdateOperator(op.Id, op, tenantId))
                {
                    return false;
                }
            }

            // Reached only after exactly one deletion, so this evaluates to true.
            return res.DeletedCount == 1;
        }

        /// <summary>
        /// Rejects the call only when the stored group belongs to another tenant; a stored group
        /// without a tenant, or a missing one, is accepted and then stamped with the caller's
        /// tenant. ReplaceOne swaps in the whole document, so item must carry every field. The
        /// result is true only when an existing document changed; an upsert insert reports zero
        /// modified.
        /// </summary>
        public bool UpdateGroup(string id, Group item, String tenantId)
        {
                var storedGroup = GetGroup(id);
                item.TenantId = tenantId;
                if (storedGroup != null && storedGroup.TenantId != null)
            {
                if (!storedGroup.TenantId.Equals(tenantId))
                {
                    log.Debug("Operator trying to update a group tha isn't his.");
                    return false;
                }
            }
            if (storedGroup != null)
            {
                // Stored passwords are compared, so only changed values get encrypted; for a new
                // group every password is encrypted.
                reencryptPasswordIfNeeded(item, storedGroup);
            }
            else
            {
                EncryptPasswords(item);
            }
            item.LastModified = DateTime.UtcNow;
            var res = this.context.Groups.ReplaceOne(g => g.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            return res.ModifiedCount >= 1;
        }

        public bool UpdateGroupFromMigration(string id, Group item)
        {
            // Writes item as given: no tenant check and no password handling.
            var res = this.context.Groups.ReplaceOne(g => g.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            item.LastModified = DateTime.UtcNow;
            return res.ModifiedCount >= 1;
        }

        /// <summary>
        /// Requires the stored group to have this caller's TenantId. Passwords are written exactly
        /// as item holds them, so they must already be encrypted.
        /// </summary>
        public bool UpdateGroupWithoutEncryptPwd(string id, Group item, String tenantId)
        {
            var storedGroup = GetGroup(id);
            item.TenantId = tenantId;
            if (storedGroup.TenantId == null ||
                !storedGroup.TenantId.Equals(tenantId))
            {
                log.Debug("Operator trying to update a group tha isn't his.");
                return false;
            }
            item.LastModified = DateTime.UtcNow;
            var res = this.context.Groups.ReplaceOne(g => g.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            return res.ModifiedCount >= 1;
        }

        /// <summary>
        /// Encrypts in place and skips null values. Running it again on the same object would
        /// encrypt the ciphertext, so it is applied only to new plaintext.
        /// </summary>
        private static void EncryptPasswords(Group group)
        {
            if(group.QueuePassword != null)
            {
                group.QueuePassword = EncryptProxy.Encrypt(group.QueuePassword);
            }

            if(group.ExchangePassword != null)
            {
                group.ExchangePassword = EncryptProxy.Encrypt(group.ExchangePassword);
            }
        }

        /* Method to send sync message to another node in cluster
         * Create and fire a job - > SendSyncRequestToNodes
         */
        public async void SendSyncToOtherNodeSyncJob(DateTimeOffset myStartTime, string server, string json)
        {
            // The method is async void, so callers cannot await it or observe failures from
            // creating or starting the scheduler.
            scheduler = await new StdSchedulerFactory().GetScheduler();
            await scheduler.Start();

            // The job and trigger keys include the server name, so each target node gets its own
            // job identity in group "SyncConfig"+server.
            IJobDetail job = JobBuilder.Create<SendSyncRequestToNodes>()
                .WithIdentity("SyncTo_" + server, "SyncConfig" + server)
                .UsingJobData("server", server)
                .UsingJobData("myStartDate", server)
                .UsingJobData("json", json)
                .Build();

            // With no schedule set, the trigger fires once at myStartTime for the job key built
            // above.
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("trigger_sync_" + server, "SyncConfig" + server)
                .StartAt(myStartTime)
                .ForJob("SyncTo_" + server, "SyncConfig" + server)
                .Build();

            try
            {
                // Quartz rejects a job whose key is already stored, so a second call for the same
                // server while the first job remains fails here and is only logged at debug level.
                await scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception e)
            {
                log.Debug(e);
            }

            log.Debug("Sending Sync Message to node Job - Scheduled");
        }

        /// <summary>
        /// Reads the first line of ./config/replicaServers.txt, relative to the working directory,
        /// and splits it on the double-quote character. Example: host1"host2 gives
        /// ["host1","host2"]. Any exception, such as a missing file or an empty file whose ReadLine
        /// returns null, yields an empty list, which callers treat as replication being off.
        /// </summary>
        public List<string> getNodesIfReplicaEnable()
        {
            List<string> servers = new List<string>();
            try
            {

                var file = new FileStream(@"./config/replicaServers.txt", FileMode.Open);
                // Disposing the reader also closes the FileStream it wraps.
                using (StreamReader reader = new StreamReader(file))
                {
                    string contents = reader.ReadLine();
                    contents = contents.Trim();
                    log.Debug("Server Info >>" + contents);
                    if (!string.IsNullOrEmpty(contents))
                    {
                        servers = contents.Split("\"").ToList();
                    }

                }
            }
            catch (Exception)
            {
                log.Debug("File doesn't exist. Is not enable Replica");
            }
            return servers;
        }
        /// <summary>
        /// Clears both department filter fields on the stored group and writes the whole document
        /// back, so other fields keep their stored values. The call fails when the group does not
        /// exist, has no tenant, or belongs to another tenant.
        /// </summary>
        public bool ResetDepartmentOfGroup(string id, String tenantId)
        {
            var storedGroup = GetGroup(id);
            if (storedGroup == null)
            {
                return false;
            }
            if (storedGroup.TenantId == null ||
                !storedGroup.TenantId.Equals(tenantId))
            {
                log.Debug("Operator trying to update a group tha isn't his.");
                return false;
            }
            if (storedGroup != null)
            {
                storedGroup.DepartmentFilter = null;
                storedGroup.DepartmentFilterFrom = null;
            }

            // The true result depends on ModifiedCount, which the LastModified change makes
            // non-zero for an existing document.
            storedGroup.LastModified = DateTime.UtcNow;
            var res = this.context.Groups.ReplaceOne(g => g.Id.Equals(id), storedGroup, new UpdateOptions { IsUpsert = true });
            return res.ModifiedCount >= 1;
        }

        /**
         * Update the encrypted password only if the proxy password has changed.
         */
        private static void reencryptPasswordIfNeeded(Group updatedGroup, Group oldGroup)
        {
            // A stored value is already ciphertext, so an incoming value equal to it is kept as
            // is, and any other value is treated as new plaintext. Example: stored "X" and
            // incoming "X" keeps "X"; incoming "pw" becomes Encrypt("pw"). A null value stays
            // null, and the replace then stores no password.
            if (updatedGroup.ExchangePassword != null)
            {
                // we avoid to decrypt by checking that the password has changed...
                // if the password has changed, it's no more encrypted...
                if (updatedGroup.ExchangePassword != oldGroup.ExchangePassword)
                {
                    updatedGroup.ExchangePassword = EncryptProxy.Encrypt(updatedGroup.ExchangePassword);
                }
            }

            // Same rule for the queue password, compared against the stored queue password.
            if (updatedGroup.QueuePassword != null)
            {
                if (updatedGroup.QueuePassword != oldGroup.QueuePassword)
                {
                    updatedGroup.QueuePassword = EncryptProxy.Encrypt(updatedGroup.QueuePassword);
                }
            }
        }

        /// <summary>
        /// Returns true only when the directory source is of type CUCM and the tenant already has a
        /// group with this configuration whose single DirectorySourceId equals the given id;
        /// ListDirectorySourceId is not searched. Any exception during the lookup or the query
        /// yields false.
        /// </summary>
        public bool areThereTwoGroupsSameConfigSameDirectorySourceAndCUCM(string configurationId, string directorySourceId, string tenantId)
        {
            bool groupAlreadyExistsinConfigWithSameTypeOfDS = false;
            List<Group> lGroupsInConfig = new List<Group>();
            try
            {
                DirectorySource directorySource = DirectorySourceModel.GetInstance().GetDirectorySource(directorySourceId);

                if(directorySource.DirectorySourceType.Equals(DirectorySourceType.CUCM)){
                    //Get group from config
                        lGroupsInConfig = this.context.Groups.Find(filterBuilder.And(
                            filterBuilder.Eq("ConfigurationId", configurationId),
                            filterBuilder.Eq("DirectorySourceId", directorySourceId),
                            filterBuilder.Eq("TenantId", tenantId)
                        )).ToList();
                    if (lGroupsInConfig.Count > 0)
                    {
                        groupAlreadyExistsinConfigWithSameTypeOfDS = true;
                    }
                }else{
                    groupAlreadyExistsinConfigWithSameTypeOfDS= false;
                }
            }catch(Exception){
                groupAlreadyExistsinConfigWithSameTypeOfDS = false;
            }
            return groupAlreadyExistsinConfigWithSameTypeOfDS;
        }
    // END CLASS ======================================================================================================================================================
    }
}
