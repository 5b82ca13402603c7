/*
 * Stores and reads email configuration documents of type selveDexConfigs in a MongoDB collection,
 * through one shared instance that GetInstance creates on first use with its own MongoContext.
 * Reads return lists filtered by Id or TenantId. Adding and the ordinary update turn an empty
 * password into null and pass a non-null one through EncryptProxy.Encrypt before writing. The
 * migration update writes the item exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using valranix.Services.security;
using ValraNix.API.Entities;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class EmailConfigModel
    {
        private IMongoContext _ctx;
        private static EmailConfigModel instance = null;
        private static FilterDefinitionBuilder<selveDexConfigs> Builder = Builders<selveDexConfigs>.Filter;
        private static readonly ILog logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private EmailConfigModel()
        {
            _ctx = new MongoContext();
        }

        /// <summary>
        /// The instance is created on the first call, and every later call returns that same object
        /// and its context.
        /// </summary>
        public static EmailConfigModel GetInstance()
        {
            if (instance == null)
            {
                instance = new EmailConfigModel();
            }
            return instance;
        }

        public List<selveDexConfigs> GetEmailConfigs()
        {
            var results = _ctx.selveDexConfigs.Find(_ => true).ToList();
            return results;
        }

        /// <summary>
        /// Returns a list rather than a single item, so a missing id gives an empty list instead of
        /// an exception.
        /// </summary>
        public List<selveDexConfigs> GetEmailConfig(string id)
        {
            var result = _ctx.selveDexConfigs
                .Find(Builder.Eq(r => r.Id, id)).ToList();

            return result;
        }

        public List<selveDexConfigs> GetEmailConfigByTenantId(string tenantId)
        {
            var result = _ctx.selveDexConfigs
                .Find(Builder.Eq(r => r.TenantId, tenantId)).ToList();

            return result;
        }

        public selveDexConfigs AddEmailConfig(selveDexConfigs item)
        {
            item.Id = ObjectId.GenerateNewId().ToString();

            // An empty password is stored as null, so it is never passed to Encrypt.
            if (item.MailPassword == "")
            {
                item.MailPassword = null;
            }

            if (item.MailPassword != null)
            {
                item.MailPassword = EncryptProxy.Encrypt(item.MailPassword);
            }

            // Removes every existing config for the same tenant before inserting, so each add
            // leaves that tenant with only the new document.
            _ctx.selveDexConfigs.DeleteMany(Builder.Eq(r => r.TenantId, item.TenantId));

            _ctx.selveDexConfigs.InsertOne(item);
            return item;
        }

        public bool RemoveEmailConfig(string id)
        {
            var deleteFilter = Builder.Eq("Id", id);
            DeleteResult actionResult = _ctx.selveDexConfigs.DeleteOne(deleteFilter);

            // Returns true only when exactly one document was removed, so an unknown id gives
            // false.
            return actionResult.DeletedCount == 1;
        }

        public bool UpdateEmailConfig(string id, selveDexConfigs item)
        {
            item.Id = id;
            // First() throws if no document has this id.
            var oldItem = GetEmailConfig(id).First();

            if (item.MailPassword == "")
            {
                item.MailPassword = null;
            }

            if (item.MailPassword != null)
            {
                // A password equal to the stored value is written back unchanged, so resubmitting
                // the stored password does not encrypt it a second time.
                if (item.MailPassword != oldItem.MailPassword)
                {
                    item.MailPassword = EncryptProxy.Encrypt(item.MailPassword);
                }
            }

            // This replaces the whole document, so a null password here clears the stored one.
            var updateResult = _ctx.selveDexConfigs.ReplaceOne(
                r => r.Id.Equals(id),
                item,
                new UpdateOptions { IsUpsert = true });

            // Returns false when the replacement matched but changed nothing, because
            // ModifiedCount is then 0.
            return updateResult.ModifiedCount >= 1;
        }

        /// <summary>
        /// Update config
        /// </summary>
        /// <remarks>
        /// This is meant to be used by the migration service
        /// </remarks>
        public bool UpdateEmailConfigFromMigration(string id, selveDexConfigs item)
        {
            item.Id = id;

            // No password handling happens on this path, so the item is stored with exactly the
            // values it carries.
            var updateResult = _ctx.selveDexConfigs.ReplaceOne(
                r => r.Id.Equals(id),
                item,
                new UpdateOptions { IsUpsert = true });

            // An upsert that inserts reports ModifiedCount 0 but sets UpsertedId, so a newly
            // created document also counts as success.
            return updateResult.ModifiedCount >= 1 || updateResult.UpsertedId != null;
        }
    }
}
