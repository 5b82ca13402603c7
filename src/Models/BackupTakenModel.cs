/*
 * Stores and reads backup records in MongoDB through one shared instance that GetInstance creates
 * lazily and that owns its own MongoContext. Reads return either the latest few records or one
 * record by id, and AddBackupTaken stamps an id and UTC time before inserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    public class BackupTakenModel
    {
        private static BackupTakenModel _instance = null;
        static FilterDefinitionBuilder<BackupTaken> builder = Builders<BackupTaken>.Filter;

        private IMongoContext Context;

        private BackupTakenModel()
        {
            this.Context = new MongoContext();
        }

        public static BackupTakenModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new BackupTakenModel();
            }
            return _instance;
        }

        /// <summary>
        /// Sorts every record by TakenOn, newest first, and keeps five, so with eight stored only
        /// the five most recent come back.
        /// </summary>
        public List<BackupTaken> GetBackupTakenList()
        {
            return Context
                .BackupTaken
                .Find(backup => true)
                .SortByDescending(backup => backup.TakenOn)
                .Limit(5)
                .ToList();
        }

        public BackupTaken GetBackupTaken(string id)
        {
            // First throws when no document has this id, rather than returning null.
            BackupTaken item = Context
                .BackupTaken
                .Find(backup => backup.Id == id)
                .First();

            return item;
        }

        public BackupTaken AddBackupTaken(BackupTaken item)
        {
            // Any Id or TakenOn the caller set is overwritten, and the same object comes back with
            // both filled in.
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            item.TakenOn = DateTime.UtcNow;
            Context.BackupTaken.InsertOne(item);
            return item;
        }
    }
}
