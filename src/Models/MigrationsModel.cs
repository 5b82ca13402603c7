/*
 * Reads and records migration documents in MongoDB through one lazily created MigrationsModel that
 * owns its own MongoContext. Callers can list every migration, look one up by name, or add a new
 * one stamped with a fresh ObjectId and the current UTC time.
 */
using System.Collections.Generic;
using System;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class MigrationsModel
    {
        private static MigrationsModel _instance;

        static FilterDefinitionBuilder<Entities.Migration> builder = Builders<Entities.Migration>.Filter;

        private IMongoContext _context;

        private MigrationsModel()
        {
            _context = new MongoContext();
        }

        public static MigrationsModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new MigrationsModel();
            }

            return _instance;
        }

        public IList<Entities.Migration> GetMigrations()
        {
            var migrations = _context
                .Migration
                .Find(_ => true)
                .ToList();

            return migrations;
        }

        public Entities.Migration GetMigrationByName(string name)
        {
            // Any exception, including First finding no migration with this name, yields null, so
            // callers can test for a name without catching.
            try
            {
                var filter = builder.Eq(u => u.Name, name);
                var migration = _context.Migration.Find(filter).First();
                return migration;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Entities.Migration Add(Entities.Migration item)
        {
            // Overwrites any caller-supplied Id and DateTime, so DateTime records when the
            // migration was added, in UTC.
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            item.DateTime = DateTime.UtcNow;

            _context.Migration.InsertOne(item);
            return item;
        }
    }
}
