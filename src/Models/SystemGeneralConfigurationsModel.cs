using log4net;
using valranix.Entities;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraNix.API.Models
{
    public class SystemGeneralConfigurationsModel
    {
        /// <summary>
        /// Define the logger.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Declare the mongo context variable.
        /// </summary>
        private IMongoContext mongoContext;

        /// <summary>
        /// The instance obj.
        /// </summary>
        private static SystemGeneralConfigurationsModel instanceObj = null;

        /// <summary>
        /// The filter builder used to build queries on SystemGeneralConfigurations documents.
        /// </summary>
        private static FilterDefinitionBuilder<SystemGeneralConfigurations> filter = Builders<SystemGeneralConfigurations>.Filter;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemGeneralConfigurationsModel"/> class.
        /// </summary>
        private SystemGeneralConfigurationsModel()
        {
            this.mongoContext = new MongoContext();
        }

        /// <summary>
        /// Gets an instance of this model.
        /// </summary>
        /// <returns>An instance of the SystemGeneralConfigurationsModel object.</returns>
        public static SystemGeneralConfigurationsModel GetInstance()
        {
            // Created on first call; later calls share the one instance and its MongoContext.
            if (instanceObj == null)
            {
                instanceObj = new SystemGeneralConfigurationsModel();
            }
            return instanceObj;
        }

        /// <summary>
        /// Gets all SystemGeneralConfigurations objects from database.
        /// </summary>
        /// <returns>A list of SystemGeneralConfigurations objects.</returns>
        public List<SystemGeneralConfigurations> GetAll()
        {
            IMongoCollection<SystemGeneralConfigurations> collection = mongoContext.SystemGeneralConfigurations;
            // The always-true predicate returns every document, whatever its TenantId; an empty
            // collection gives an empty list.
            var items = collection.Find(p => true).ToList();
            return items;
        }

        /// <summary>
        /// Gets the SystemGeneralConfigurations object from database.
        /// </summary>
        /// <param name="id">The id of the SystemGeneralConfigurations object.</param>
        /// <returns>An object that contains SystemGeneralConfigurations properties.</returns>
        public SystemGeneralConfigurations Get(string id)
        {
            try
            {
                // First throws when no document matches; the catch turns that, and any database
                // error, into null.
                var record = this.mongoContext.SystemGeneralConfigurations.Find(filter.Eq("Id", id)).ToList().First();
                return record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a new SystemGeneralConfigurations object to database.
        /// </summary>
        /// <param name="item">SystemGeneralConfigurations object.</param>
        /// <param name="tenantId">tenantId.</param>
        /// <returns>An object that contains SystemGeneralConfigurations properties.</returns>
        public SystemGeneralConfigurations Add(SystemGeneralConfigurations item, string tenantId)
        {
            // Any Id or TenantId the caller set on item is overwritten, and the same instance is
            // returned with these values filled in.
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            item.TenantId = tenantId;
            this.mongoContext.SystemGeneralConfigurations.InsertOne(item);
            return item;
        }

        /// <summary>
        /// Removes an SystemGeneralConfigurations object from database.
        /// </summary>
        /// <param name="id">The id of the SystemGeneralConfigurations object.</param>
        /// <returns>True if the object was removed.</returns>
        public bool Remove(string id)
        {
            var query = filter.Eq("Id", id);
            var result = this.mongoContext.SystemGeneralConfigurations.DeleteOne(query);
            // DeleteOne removes at most one document, so false means no document had this id.
            return result.DeletedCount == 1;
        }

        /// <summary>
        /// Updates an SystemGeneralConfigurations object.
        /// </summary>
        /// <param name="id">The id of the SystemGeneralConfigurations object.</param>
        /// <param name="item">The SystemGeneralConfigurations object.</param>
        /// <param name="tenantId">tenantId.</param>
        /// <returns>True if the object was modified.</returns>
        public bool Update(string id, SystemGeneralConfigurations item, string tenantId)
        {
            logger.Debug("Update method is called.");
            var db = this.mongoContext.SystemGeneralConfigurations;
            // IsUpsert makes a missing id insert item as a new document instead of matching
            // nothing.
            var result = db.ReplaceOne(record => record.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            // With upsert, ModifiedCount stays 0 when the document was inserted or when the
            // replacement equals the stored one, so this returns true only when an existing
            // document actually changed.
            return result.ModifiedCount >= 1;
        }
    }
}
