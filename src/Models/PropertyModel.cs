using log4net;
using valranix.Entities;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Singleton store of key/value properties, looked up by Key.
    /// </summary>
    public class PropertyModel
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IMongoContext mongoContext;

        private static PropertyModel instanceObj = null;

        private static FilterDefinitionBuilder<Property> filter = Builders<Property>.Filter;

        private PropertyModel()
        {
            this.mongoContext = new MongoContext();
        }

        public static PropertyModel GetInstance()
        {
            if (instanceObj == null)
            {
                instanceObj = new PropertyModel();
            }
            return instanceObj;
        }

        /// <summary>
        /// Returns the first document with this key, or null when there is none.
        /// </summary>
        public Property Get(string key)
        {
            return mongoContext.Property.Find(filter.Eq("Key", key)).FirstOrDefault();
        }

        public Property Add(Property item)
        {
            item.Id = ObjectId.GenerateNewId().ToString();
            mongoContext.Property.InsertOne(item);
            return item;
        }

        /// <summary>
        /// Removes every document with this key, not just one. Returns true when at least one was
        /// removed.
        /// </summary>
        public bool Delete(string key)
        {
            DeleteResult result = mongoContext.Property.DeleteMany(filter.Eq("Key", key));
            logger.Debug("Deleted properties with key " + key + ": " + result.DeletedCount);
            return result.DeletedCount > 0;
        }
    }
}
