/*
 * Records executed script entries in a MongoDB collection and looks them up, through one shared
 * instance that GetInstance creates on first use. Adding an entry sets a new ObjectId string and
 * the current UTC time on it before the insert.
 */
using System.Collections.Generic;
using System.Linq;
using ValraNix.API.Entities;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class ExecutedScriptModel
    {
        private IMongoContext _ctx;
        private static ExecutedScriptModel instance = null;
        private static FilterDefinitionBuilder<ValraNix.API.Entities.ExecutedScript> Builder = Builders<ValraNix.API.Entities.ExecutedScript>.Filter;

        private ExecutedScriptModel()
        {
            _ctx = new MongoContext();
        }

        public static ExecutedScriptModel GetInstance()
        {
            if (instance == null)
            {
                instance = new ExecutedScriptModel();
            }
            return instance;
        }

        public List<ExecutedScript> GetExecutedScripts()
        {
            var results = _ctx.ExecutedScript.Find(_ => true).ToList();
            return results;
        }

        /// <summary>
        /// Returns the first document with this id; First() throws when none matches.
        /// </summary>
        public ExecutedScript GetExecutedScript(string id)
        {
            var result = _ctx.ExecutedScript
                .Find(Builder.Eq(r => r.Id, id)).First();

            return result;
        }

        /// <summary>
        /// If several entries share a name, only the first one the query returns is given back;
        /// with no match First() throws.
        /// </summary>
        public ExecutedScript GetExecutedScriptByName(string name)
        {
            var result = _ctx.ExecutedScript
                                .Find(Builder.Eq(r => r.Name, name)).First();

            return result;
        }
        public ExecutedScript AddExecutedScript(ExecutedScript item)
        {
            // Any Id or When already set on the item is overwritten, so callers cannot choose
            // them.
            item.Id = ObjectId.GenerateNewId().ToString();
            item.When = System.DateTime.UtcNow;
            _ctx.ExecutedScript.InsertOne(item);
            return item;
        }
    }
}
