/*
 * Stores and reads per-tenant LDAP configuration records in a MongoDB collection, through one
 * shared instance of this class and its context. Reads filter by tenant, by id or by nothing.
 * Writes stamp LastModified and TenantId, encrypt a new password through EncryptProxy, and refuse
 * a name already used within the tenant. Updates first check that the stored record belongs to the
 * caller's tenant.
 */
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValraNix.API.Models
{
    public class LdapConfigModel
    {
        protected static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IMongoContext _context;
        /// <summary>
        /// Created on the first GetInstance call and reused after that, so every caller shares one
        /// MongoContext.
        /// </summary>
        private static LdapConfigModel singleton = null;

        /// <summary>
        /// Every query below builds its filter here from string field names, so those strings must
        /// match the stored field names.
        /// </summary>
        private static FilterDefinitionBuilder<LdapConfig> builder = Builders<LdapConfig>.Filter;

        private LdapConfigModel()
        {
            this._context = new MongoContext();
        }

        public static LdapConfigModel GetInstance()
        {
            if (singleton == null)
            {
                singleton = new LdapConfigModel();
            }

            return singleton;
        }

        public IList<LdapConfig> GetLdapConfigs(String tenantId)
        {
            // Results come back oldest first, because the sort on LastModified is ascending.
            return _context.LdapConfigs
                          .Find(builder.Eq("TenantId", tenantId))
                          .SortBy(c => c.LastModified)
                          .ToList();

        }

        public IList<LdapConfig> GetLdapConfigs()
        {
            return _context.LdapConfigs
                          .Find(c => true)
                          .SortBy(c => c.LastModified)
                          .ToList();

        }

        public IList<LdapConfig> GetLdapConfigsByTenant(String tenantId)
        {
            return _context.LdapConfigs.Find(builder.Eq("TenantId", tenantId)).ToList();
        }
        public LdapConfig GetLdapConfig(string id)
        {
            try
            {
                // Single throws when no document matches, and the catch turns any exception into
                // null, so a missing id and a failed query look the same to callers.
                return _context.LdapConfigs.Find(builder.Eq("_id", id)).Single();
            }
            catch
            {
                return null;
            }
        }
        public bool LdapNameExists(string name, String tenantId)
        {
            try
            {
                // First throws when nothing matches, which the catch turns into false; the match
                // is exact on both name and tenant.
                if (_context.LdapConfigs.Find(builder.And(builder.Eq("Name", name), builder.Eq("TenantId", tenantId))).First() != null) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        public LdapConfig AddLdapConfig(LdapConfig item, String tenantId)
        {
            if (LdapNameExists(item.Name, tenantId))
                 return null;

            item.Id = ObjectId.GenerateNewId().ToString();

            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;

            // An empty password is treated as none, so it is stored as null rather than as an
            // encrypted empty string.
            if (item.ldappassword == "")
                item.ldappassword = null;

            if (item.ldappassword != null)
                item.ldappassword = EncryptProxy.Encrypt(item.ldappassword);

                _context.LdapConfigs.InsertOne(item);

            return item;
        }

        public bool RemoveLdapConfig(string id)
        {
            var filter = builder.Eq("_id", id);
            DeleteResult actionResult
                = _context.LdapConfigs.DeleteOne(filter);
            // Deletes by id alone; true only when exactly one document was removed.
            return actionResult.DeletedCount == 1;
        }

        public bool UpdateLdapConfig(string id, LdapConfig item, String tenantId)
        {
            item.Id = id;

            // The record must already exist, so the upsert below only ever replaces an existing
            // document on this path.
            var currentItem = this.GetLdapConfig(id);
            if (currentItem == null)
                return false;

            //If User doesn't have same tenantId don't update... they are using the wrong token to make the update
            if (currentItem.TenantId != null && currentItem.TenantId != tenantId)
            {
                // A stored record whose TenantId is null passes this check, and it takes the
                // caller's tenant when TenantId is set below.
                log.Debug("TenantId doesn't match so returning false");
                return false;
            }

            //Verify that if the name changed, that it doesn't already exist...
            if (currentItem.Name != item.Name)
            {
                log.Debug("Old Name:" + currentItem.Name);
                log.Debug("New Name:" + item.Name);
                if (LdapNameExists(item.Name, tenantId))
                {
                    log.Debug("Name Exists so returning false");
                    return false;
                }
            }


            // The password is encrypted only when it differs from the stored value, so sending
            // back the stored encrypted value keeps it as it is.
            if (item.ldappassword != null && currentItem.ldappassword != item.ldappassword)
                item.ldappassword = EncryptProxy.Encrypt(item.ldappassword);
        
            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;
            
            var actionResult
               = _context.LdapConfigs.ReplaceOne(

                    filter: g => g.Id.Equals(id),
                    replacement: item,
                    options: new UpdateOptions { IsUpsert = true });

            // LastModified changes on every call, so a successful replace normally reports one
            // modified document.
            return actionResult.ModifiedCount >= 1;
        }

        public Boolean UpdateLdapConfigFromMigration(string id, LdapConfig item)
        {
            // Tenant, name and password handling are all skipped, so the item is stored exactly as
            // given; an upsert that inserts reports zero modified and returns false.
            var actionResult
               = _context.LdapConfigs.ReplaceOne(
           
                    filter: g => g.Id.Equals(id),
                    replacement: item,
                    options: new UpdateOptions { IsUpsert = true });

            return actionResult.ModifiedCount >= 1;
            
        }
    }
}
