/*
 * Provides data access for UserPreferences documents in MongoDB through one lazily created shared
 * instance that holds a MongoContext. Lookups filter by Id, operator, type and identifier and
 * return the first match. When nothing matches, First throws, and the catch turns that or any
 * other driver error into null. Update replaces a document by Id with upsert, while Add assigns a
 * fresh ObjectId string; both stamp LastModified in UTC.
 */
using System;

using log4net;
using MongoDB.Driver;
using MongoDB.Bson;

using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    public class UserPreferencesModel
    {
        private static UserPreferencesModel instance = null;
        private IMongoContext context;
        /// <summary>
        /// Filters name fields by string, so each name must match the stored field name exactly,
        /// including case.
        /// </summary>
        private static FilterDefinitionBuilder<UserPreferences> builder = Builders<UserPreferences>.Filter;

        private UserPreferencesModel()
        {
            this.context = new MongoContext();
        }

        /// <summary>
        /// The instance is created on the first call, and every later caller shares it and its
        /// context.
        /// </summary>
        public static UserPreferencesModel GetInstance()
        {
            if (instance == null)
            {
                instance = new UserPreferencesModel();
            }
            return instance;
        }
        
        public UserPreferences GetUserPreferences(string id)
        {
            UserPreferences userPreferences = null;
            try
            {
                userPreferences = context.UserPreferences.Find(builder.Eq("Id", id)).First();
            }
            catch (Exception e)
            {
                return userPreferences;
            }

            return userPreferences;
        }

        public UserPreferences GetUserPreferencesByOperatorId(string operatorId)
        {
            UserPreferences userPreferences = null;
            try
            {
                userPreferences = context.UserPreferences.Find(builder.Eq("operatorId", operatorId)).First();
            }
            catch (Exception e)
            {
                return userPreferences;
            }

            return userPreferences;
        }

        public UserPreferences GetUserPreferencesByType(string type, string operatorId)
        {
            UserPreferences userPreferences = null;
            try
            {
                userPreferences = context.UserPreferences.Find(builder.And(builder.Eq("type", type), builder.Eq("OperatorId", operatorId))).First();
            }
            catch (Exception e)
            {
                return userPreferences;
            }
            
            return userPreferences;
        }

        public UserPreferences GetUserPreferencesByTypeaAndIdentifier(string type, string identifier , string operatorId) 
        {
            UserPreferences userPreferences = null;
            try
            {
                userPreferences = context.UserPreferences.Find(builder.And(builder.Eq("Type", type), builder.Eq("identifier", identifier), builder.Eq("operatorId", operatorId))).First();
            }
            catch (Exception e)
            {
                return userPreferences;
            }

            return userPreferences;
        }

        public bool UpdateUserPreferences(string id, UserPreferences item)
        {
           
            item.Id = id;
            item.LastModified = DateTime.UtcNow;
            // With IsUpsert, a document is inserted when no stored Id matches.
            ReplaceOneResult updateStatus = context.UserPreferences.ReplaceOne(e => e.Id.Equals(item.Id), item, new UpdateOptions { IsUpsert = true });
            // The driver counts an inserted document under UpsertedId, not ModifiedCount, so an
            // upsert that creates a document returns false; a replacement identical to the stored
            // document also returns false.
            return updateStatus.ModifiedCount >= 1;
        }

        public UserPreferences AddUserPreferences(UserPreferences item)
        {
            // Any Id already on item is overwritten, so Add always creates a new document; the
            // returned item carries the generated Id.
            item.Id = ObjectId.GenerateNewId().ToString();
            item.LastModified = DateTime.UtcNow;
            context.UserPreferences.InsertOne(item);
            return item;
        }

    }
}
