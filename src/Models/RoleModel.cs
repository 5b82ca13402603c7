/*
 * Reads, adds, deletes and replaces Role documents through one shared model. GetInstance creates
 * the model on first use, with its own MongoContext, and each method runs a single synchronous
 * driver call against the Role collection. The methods that match on _id use the shared builder to
 * build their filters.
 */
using ValraNix.API.Entities;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraNix.API.Models
{
    public class RoleModel
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IMongoContext _context;

        private RoleModel()
        {
            _context = new MongoContext();
        }
        private static RoleModel instance = null;
        private static FilterDefinitionBuilder<Role> builder = Builders<Role>.Filter;
        public static RoleModel GetInstance()
        {
            if (instance == null)
            {
                instance = new RoleModel();
            }
            return instance;
        }

        public List<Role> GetAllRole()
        {
            // The always-true filter matches every document, so this returns all roles; an empty
            // collection gives an empty list.
            return _context.Role.Find(_ => true).ToList();
        }

        public Role GetRole(string id)
        {
            log.Debug("RoleModel/GetRole");
            // First fails when no role has this id, so callers get an exception rather than null.
            return _context.Role.Find(builder.Eq("_id", id)).First();
        }

        public Role GetRoleByAuthority(Authority authority)
        {
            log.Debug("RoleModel/GetRoleByAuthority");
            // Matches the stored Authority field against the enum member's name, so roles must
            // store that name as a string rather than its number; with no match, First fails.
            return _context.Role.Find(builder.Eq("Authority", authority.ToString())).First();
        }

        public Role AddRole(Role item)
        {
            log.Debug("RoleModel/AddRole");
            // Overwrites any incoming Id with a fresh ObjectId string, so the returned item
            // carries the key that was inserted.
            item.Id = ObjectId.GenerateNewId().ToString();
            _context.Role.InsertOne(item);
            return item;
        }

        public bool RemoveRole(string id)
        {
            log.Debug("RoleModel/RemoveRole");
            FilterDefinition<Role> filter = builder.Eq("_id", id);
            DeleteResult actionResult = _context.Role.DeleteOne(filter);
            // True only when exactly one document was removed; an unknown id gives DeletedCount 0
            // and false.
            return actionResult.DeletedCount == 1;
        }
        public bool UpdateGroup(string id, Role item)
        {
            log.Debug("RoleModel/UpdateGroup");
            var updateResult = _context.Role.ReplaceOne(x => x.Id.Equals(id), item, new ReplaceOptions { IsUpsert = true });
            // An existing role replaced with different content reports ModifiedCount 1 and true; a
            // role inserted by the upsert, or replaced with identical content, reports 0 and
            // false.
            return updateResult.ModifiedCount >= 1;
        }
    }
}
