/*
 * Reads and writes tenant documents in a MongoDB collection through one shared instance that is
 * created lazily. Paging, search, insert, delete and replace all go through db.Tenant. The paged
 * listing also asks the LDAP config, user, speed dial and directory source models whether each
 * tenant has linked records. The single-tenant lookups catch any exception and turn it into null,
 * false or -1. filterTenant narrows a selected user's managed tenants according to the current
 * user's role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValraNix.API.Entities;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using ValraNix.API.Services;
using log4net;
using System.Reflection;

namespace ValraNix.API.Models
{
    public class TenantModel
    {
        IMongoContext db;
        /// <summary>
        /// Stays null until the first GetInstance call and is then reused for every later call.
        /// </summary>
        static TenantModel instance = null;

        // The tenant that the start seeds for the super admin.
        public static string systemTenantId => GetInstance().GetTenantsByName("Selvedex Tenant")?.Id;
        /// <summary>
        /// Each read runs a name query through GetTenantsByName, so the value is null when no
        /// tenant with that name exists.
        /// </summary>
        public static string SuperAdministradorTenantId => systemTenantId;
        static FilterDefinitionBuilder<Tenant> fd = Builders<Tenant>.Filter;

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private TenantModel()
        {
            db = new MongoContext();
        }
        public static TenantModel GetInstance()
        {
            if (instance == null)
            {
                instance = new TenantModel();
            }
            return instance;
        }
        public List<Tenant> GetTenants()
        {
            var list = db.Tenant.Find(t => true).ToList();
            return list;
        }
        public Page<Tenant> GetTenants(int offset, int max)
        {
            var count = db.Tenant.Count(t => true);
            // MongoDB applies skip before limit whatever the call order, so offset 20 and max 10
            // return tenants 21 to 30.
            var list = db.Tenant.Find(t => true).Limit(max).Skip(offset).ToList();
            // The first kind of linked data found sets HasInfoTied and skips the remaining queries
            // for that tenant. A tenant with no links keeps the HasInfoTied value it was loaded
            // with.
            foreach (Tenant tenant in list)
            {
                IList<LdapConfig> listLdap = LdapConfigModel.GetInstance().GetLdapConfigsByTenant(tenant.Id);
                if (listLdap != null && listLdap.Count > 0)
                {
                    tenant.HasInfoTied = true;
                    continue;
                }
                List<User> users = UserModel.GetInstance().GetUsersByTenant(tenant.Id);
                if (users != null && users.Count > 0)
                {
                    tenant.HasInfoTied = true;
                    continue;
                }
                List<SpeedDial> speedDials = SpeedDialModel.GetInstance().GetAllSpeedDialByTenantId(tenant.Id);
                if (speedDials != null && speedDials.Count > 0)
                {
                    tenant.HasInfoTied = true;
                    continue;
                }
                List<DirectorySource> directorySource = DirectorySourceModel.GetInstance().GetDirectorySourcesByTenantId(tenant.Id);
                if (directorySource != null)
                {
                    if (directorySource.Count > 0)
                    {
                        tenant.HasInfoTied = true;
                        continue;
                    }
                }

            }

            Page<Tenant> page = new Page<Tenant>();
            page.Items = list;
            page.CurrentOffset = offset;
            page.CurrentMax = max;
            // The count covers the whole collection and is not limited to this page.
            page.TotalItems = (int)count;
            return page;
        }
        public Tenant GetTenant(string id)
        {
            try
            {
                // First throws when nothing matches. The catch turns that, and any other error,
                // into null.
                return db.Tenant.Find(fd.Eq("id", id)).First();
            }
            catch
            {
                return null;
            }
        }

        public Tenant GetTenantsByName(string name)
        {
            try
            {
                return db.Tenant.Find(fd.Eq("name", name)).First();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns 0 when no tenant has the name and -1 when the query throws.
        /// </summary>
        public int GetAmountOfTenantsByName(string name)
        {
            try
            {
                var list = db.Tenant.Find(fd.Eq("name", name)).ToList();
                return list.Count;
            }
            catch
            {
                return -1;
            }
        }
        public Tenant AddTenant(Tenant item)
        {
            // Any Id already on the item is replaced with a freshly generated ObjectId string
            // before the insert.
            item.Id = ObjectId.GenerateNewId().ToString();
            db.Tenant.InsertOne(item);
            return item;
        }

        public bool RemoveTenant(string id)
        {
            var filter = fd.Eq("id", id);
            DeleteResult result = db.Tenant.DeleteOne(filter);
            // The result is true only when exactly one document was removed.
            return result.DeletedCount == 1;
        }
        public bool UpdateTenant(string id, Tenant item)
        {
            ReplaceOneResult result = null;
            try
            {
                // Because of the upsert, the item is inserted when no tenant has this id. Success
                // is reported without inspecting result.
                result = db.Tenant.ReplaceOne(i => i.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
                return true;
            }
            catch (Exception e)
            {
                logger.Error("UpdateTenant"+e);
                return false;
            }
        }
        public bool ValidateTenantName(string name)
        {
            try
            {
                var doc = db.Tenant.Find(fd.Eq("name", name)).First();
                // First never yields null, so a match returns true. No match throws and ends in
                // the catch, which returns false.
                return doc != null;
            }
            catch
            {
                return false;
            }

        }
        public Page<Tenant> Search(string query, int offset, int max)
        {
            // The regex is built from query and is then matched against either name or
            // friendlyName.
            Regex regex = SearchService.TuneUpSearchString(ref query);
            Page<Tenant> p = new Page<Tenant>();
            var res = db.Tenant.Find(fd.And(fd.Or(fd.Regex("name", regex), fd.Regex("friendlyName", regex))))
                .Limit(max).Skip(offset).ToList();
            // The total is counted with the same filter but without skip and limit, so it covers
            // every match.
            var totalCount = db.Tenant.Find(fd.And(fd.Or(fd.Regex("name", regex), fd.Regex("friendlyName", regex)))).Count();
            p.Items = res;
            p.TotalItems = (int)totalCount;
            return p;
        }
        public List<Tenant> SearchNoPage(string query)
        {
            Regex regex = SearchService.TuneUpSearchString(ref query);
            var count = db.Tenant.Find(fd.And(fd.Or(fd.Regex("name", regex), fd.Regex("friendlyName", regex)))).Count();
            var list = db.Tenant.Find(fd.And(fd.Or(fd.Regex("name", regex), fd.Regex("friendlyName", regex)))).ToList();
            return list;
        }
        /// <summary>
        /// Super administrators get every tenant in the selected user's list, looked up by id.
        /// Anyone else gets only the ids both users manage, in the current user's order. For
        /// example, current [A,B] and selected [B,C] give [B]. A missing id adds null, because
        /// GetTenant returns null for it.
        /// </summary>
        public static List<Tenant> filterTenant(User currentUser, User userSelected)
        {
            List<Tenant> tenants = new List<Tenant>();
            if (currentUser.Role.Authority == Role.AuthorityType.SuperAdministrator)
            {
                foreach (String id in userSelected.ManagedTenantList)
                {
                    Tenant t = TenantModel.GetInstance().GetTenant(id);
                    tenants.Add(t);
                }
            }
            else
            {
                foreach (var currentTid in currentUser.ManagedTenantList)
                {
                    foreach (var id in userSelected.ManagedTenantList)
                    {
                        if (currentTid == id)
                        {
                            Tenant t = TenantModel.GetInstance().GetTenant(id);
                            tenants.Add(t);
                        }
                    }
                }
            }
            return tenants;
        }
    }
}
