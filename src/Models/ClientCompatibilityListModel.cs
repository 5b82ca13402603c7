/*
 * Keeps the client compatibility list in MongoDB behind a lazily created shared instance, with
 * list, insert, delete and replace-or-insert operations on that one collection. Add assigns a
 * fresh ObjectId string before inserting, while Remove and the update find a document by its id.
 */
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    public class ClientCompatibilityListModel
    {
        private static ClientCompatibilityListModel _instance = null;
        static FilterDefinitionBuilder<ClientCompatibilityList> builder = Builders<ClientCompatibilityList>.Filter;

        private IMongoContext Context;

        private ClientCompatibilityListModel()
        {
            this.Context = new MongoContext();
        }

        public static ClientCompatibilityListModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ClientCompatibilityListModel();
            }
            return _instance;
        }

        public List<ClientCompatibilityList> GetClientCompatibilityList()
        {
            return Context
                .ClientCompatibilityList
                .Find(clientVersion => true)
                .ToList();
        }

        public ClientCompatibilityList Add(ClientCompatibilityList item)
        {
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            Context.ClientCompatibilityList.InsertOne(item);
            return item;
        }

        public bool Remove(string id)
        {   
            // Reports success only when exactly one document was deleted, so an unknown id yields
            // false.
            var result = Context.ClientCompatibilityList.DeleteOne(builder.Eq("_id", id));

            return result.DeletedCount == 1;
        }

        /// <summary>
        /// With IsUpsert set, a missing id inserts item instead of failing; item is returned as
        /// passed, without reading back what was stored.
        /// </summary>
        public ClientCompatibilityList ClientCompatibilityListUpdate (string id, ClientCompatibilityList item)
        {
            Context.ClientCompatibilityList
                    .ReplaceOne(p => p.Id == id,
                                    item,
                                    new UpdateOptions { IsUpsert = true });

            return item;
        }

    }
}
