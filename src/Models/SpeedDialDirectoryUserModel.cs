/*
 * Adds, deletes and replaces SpeedDialDirectoryUser documents through one shared model that
 * GetInstance creates on first use. New entries get fresh ObjectId keys. Updates upsert, so a
 * missing id creates the entry instead of failing.
 */
using ValraNix.API.Entities;
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using System;

namespace ValraNix.API.Models
{
    public class SpeedDialDirectoryUserModel
    {
        private IMongoContext _context;

        private SpeedDialDirectoryUserModel()
        {
            _context = new MongoContext();
        }
        private static SpeedDialDirectoryUserModel instance = null;
        private static FilterDefinitionBuilder<SpeedDialDirectoryUser> _builder = Builders<SpeedDialDirectoryUser>.Filter;
        public static SpeedDialDirectoryUserModel GetInstance()
        {
            if (instance == null)
            {
                instance = new SpeedDialDirectoryUserModel();
            }
            return instance;
        }

        public SpeedDialDirectoryUser AddSpeedDialDirectoryUser(SpeedDialDirectoryUser item)
        {
            // Replaces any Id the caller set, so inserts never reuse a client key and the returned
            // item shows the stored key.
            item.Id = ObjectId.GenerateNewId().ToString();
            _context.SpeedDialDirectoryUser.InsertOne(item);
            return item;
        }

        public bool RemoveSpeedDialDirectoryUser(string id)
        {
            FilterDefinition<SpeedDialDirectoryUser> filter = _builder.Eq("_id", id);
            DeleteResult actionResult = _context.SpeedDialDirectoryUser.DeleteOne(filter);
            // Reports success only for exactly one deletion; an id with no match returns false.
            return actionResult.DeletedCount == 1;
        }

        /***
         * update Object in database by Object Id
         */
        public SpeedDialDirectoryUser UpdateSpeedDialDirectoryUser(string id, SpeedDialDirectoryUser item)
        {
            FilterDefinition<SpeedDialDirectoryUser> filter = _builder.Eq("_id", id);
            // Copies the path id into the item so the replacement keeps the same _id as the match;
            // MongoDB refuses a replace that would change _id.
            item.Id = id;
            var updateResult = _context.SpeedDialDirectoryUser.ReplaceOne(x => x.Id.Equals(id), item, new ReplaceOptions { IsUpsert = true });
            // Returns the caller's item with its Id set, the same whether an existing entry was
            // replaced or a new one was inserted by the upsert.
            return item;
        }
    }
}
