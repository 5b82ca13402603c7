/*
 * Gives one shared access point, through GetInstance, to the MongoDB
 * GenericEnvironmentConfiguration collection of a MongoContext, for listing, upsert-replacing,
 * inserting and deleting by id. Each method calls the collection directly, with no caching.
 */
using System.Collections.Generic;
using log4net;
using ValraNix.API.Entities;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Linq;

namespace ValraNix.API.Models
{
    public class GenericEnvironmentConfigurationModel
    {
        private IMongoContext _context;
        /// <summary>
        /// Built on the first GetInstance call and reused afterwards, so every caller shares one
        /// MongoContext.
        /// </summary>
        private static GenericEnvironmentConfigurationModel _instance = null;

        private static FilterDefinitionBuilder<GenericEnvironmentConfiguration> Filter = Builders<GenericEnvironmentConfiguration>.Filter;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private GenericEnvironmentConfigurationModel()
        {
            _context = new MongoContext();
        }

        public static GenericEnvironmentConfigurationModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new GenericEnvironmentConfigurationModel();
            }

            return _instance;
        }

        public IList<GenericEnvironmentConfiguration> GetGenericEnvironmentConfigurations()
        {
            // The always-true filter loads the whole collection into memory.
            List<GenericEnvironmentConfiguration> list = _context.GenericEnvironmentConfiguration
                .Find(entry => true).ToList();
            return list;
        }

        public bool Update(GenericEnvironmentConfiguration item)
        {
            var updateResult = _context.GenericEnvironmentConfiguration
                .ReplaceOne(entry => entry.Id.Equals(item.Id), item,
                    new UpdateOptions { IsUpsert = true });

            // ModifiedCount excludes upserted inserts, so adding a new document through here
            // returns false.
            return updateResult.ModifiedCount >= 1;
        }

        public GenericEnvironmentConfiguration Add(GenericEnvironmentConfiguration item)
        {
            // Any incoming Id is overwritten, so callers read the stored Id from the returned
            // item.
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            _context.GenericEnvironmentConfiguration.InsertOne(item);
            return item;
        }

        public bool Remove(string id)
        {
            // DeleteOne removes at most one match, so false means no document had this _id.
            var filter = Filter.Eq("_id", id);

            DeleteResult deleteResult = _context.GenericEnvironmentConfiguration
                .DeleteOne(filter);
            return deleteResult.DeletedCount == 1;
        }
    }
}
