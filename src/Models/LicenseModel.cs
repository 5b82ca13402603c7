/*
 * Provides one shared access point for license documents in MongoDB. GetInstance lazily creates a
 * single LicenseModel that owns its own MongoContext, and every lookup, listing, insert and upsert
 * goes through that context's License collection. Writes stamp LastModified with the UTC time,
 * which the listing sorts by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class LicenseModel
    {
        private static LicenseModel _instance;

        private static FilterDefinitionBuilder<Entities.License>
            builder = Builders<Entities.License>.Filter;

        private IMongoContext _context;

        private LicenseModel()
        {
            _context = new MongoContext();
        }

        public static LicenseModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new LicenseModel();
            }

            return _instance;
        }

        public Entities.License GetLicense(string id)
        {
            var filter = builder.Eq(u => u.Id, id);

            // First throws when no license has this id, so a missing id surfaces as an exception
            // rather than null.
            var license = _context.License
                .Find(filter)
                .First();

            return license;
        }

        public IList<Entities.License> GetLicense()
        {
            var licenses = _context
                .License
                .Find(e => true)
                .SortBy(x => x.LastModified)
                .ToList();

            return licenses;
        }

        public Entities.License AddLicense(Entities.License item)
        {
            // Any Id the caller supplied is overwritten with a fresh ObjectId string.
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            item.LastModified = DateTime.UtcNow;

            _context.License.InsertOne(item);
            return item;
        }

        public bool UpdateLicense(string id, Entities.License item)
        {
            item.LastModified = DateTime.UtcNow;

            var updateResult = _context.License.ReplaceOne(
                    filter: g => g.Id.Equals(id),
                    replacement: item,
                    new UpdateOptions { IsUpsert = true });

            // With IsUpsert an unmatched id inserts the document, but ModifiedCount stays 0 for an
            // insert, so this returns true only when an existing license was replaced.
            return updateResult.ModifiedCount >= 1;
        }
    }
}
