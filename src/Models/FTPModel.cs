using ValraNix.API.Entities;
using valranix.Services.security;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Data access for FTP locations; GetInstance hands out one shared instance.
    /// </summary>
    public class FTPModel
    {

        IMongoContext db;

        private static FTPModel instance = null;

        private FTPModel()
        {
            db = new MongoContext();
        }

        public static FTPModel GetInstance()
        {
            if (instance == null)
            {
                instance = new FTPModel();
            }
            return instance;
        }


        /// <summary>
        /// Returns a list of FTP records in FTPView format
        /// </summary>
        /// <returns></returns>
        public List<FTPView> GetFTPs()
        {

            // The view copies no password field. Each record costs one extra BackupScheduleModel
            // lookup for hasSchedule.
            var ftps = db.FTP.Find(FilterDefinition<FTP>.Empty).ToList();
            List<FTPView> list = new List<FTPView>();
            foreach (FTP ftp in ftps)
            {
                FTPView view = new FTPView();

                view.Id = ftp.Id;
                view.HostName = ftp.HostName;
                view.hasSchedule = BackupScheduleModel.GetInstance().ValidateScheduleForLocation(ftp.Id);
                view.Name = ftp.Name;
                view.UserName = ftp.UserName;
                list.Add(view);
            }
            return list;
        }


        /// <summary>
        /// Returns a list of FTP records, to be used mainly for migration purposes, for view purposes please see the GetFTPS()
        /// for how to handle objectID to objectView conversion.
        /// </summary>
        /// <returns></returns>
        public List<FTP> GetNormalFTPs()
        {
            return db.FTP.Find(FilterDefinition<FTP>.Empty).ToList();
        }



        /// <summary>
        /// Returns a specific FTP record with the specified id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public FTP GetFTP(string id)
        {
            FTP ftp = null;

            try
            {
                // First throws when nothing matches. The catch below turns that, and any other
                // failure, into null.
                ftp = db.FTP.Find(Builders<FTP>.Filter.Eq("_id", id)).First();

                if (ftp != null)
                {
                    // hasSchedule is worked out on every read from the backup schedules, not read
                    // from the stored value.
                    ftp.hasSchedule = BackupScheduleModel.GetInstance().ValidateScheduleForLocation(ftp.Id);
                }
            }
            catch
            {
                ftp = null;
            }
            return ftp;
        }


        /// <summary>
        /// returns an FTP by the hostname
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns></returns>
        public FTP GetFTPByHostName(string hostname)
        {
            // Throws InvalidOperationException when no FTP has this host name, unlike
            // GetFTPByName, which returns null.
            var ftp = db.FTP.Find(Builders<FTP>.Filter.Eq("HostName", hostname)).First();
            return ftp;
        }


        /// <summary>
        /// returns an FTP by the name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public FTP GetFTPByName(string name)
        {
            try
            {
                var ftp = db.FTP.Find(Builders<FTP>.Filter.Eq("Name", name)).First();
                return ftp;
            }
            catch
            {
                return null;
            }

        }



        /// <summary>
        /// Returns a FTP of type BaseEntity, to be used as a view object by the user interface. 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public BaseEntity GetFTPForGenericView(string id)
        {
            FTP ftp = null;
            try
            {
                ftp = db.FTP.Find(Builders<FTP>.Filter.Eq("_id", id)).First();
            }
            catch
            {
                ftp = null;
            }

            if (ftp != null)
            {
                BaseEntity be = new BaseEntity();
                be.Id = ftp.Id;
                be.Name = ftp.Name;
                return be;

            }
            else
            {
                return null;
            }

        }




        /// <summary>
        /// Adds an FTP entity record to the database.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public FTP AddFTP(FTP item)
        {
            // Id is always generated here. Only a null password skips encryption; an empty string
            // is encrypted.
            item.Id = ObjectId.GenerateNewId().ToString();

            if (item.Password != null)
            {

                item.Password = EncryptProxy.Encrypt(item.Password);
            }


            db.FTP.InsertOne(item);
            return item;
        }


        /// <summary>
        /// Removes an FTP entity from the database.
        /// </summary>
        /// <param name="id"></param>
        public bool RemoveFTP(string id)
        {
            var filter = Builders<FTP>.Filter.Eq("_id", id);
            var result = db.FTP.DeleteOne(filter);
            return result.DeletedCount == 1;
        }



        /// <summary>
        /// Updates an existing FTP entity record in the database.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public FTP UpdateFTP(string id, FTP item)
        {
            if (item.Password != null)
            {
                // A password equal to the stored one is taken as the stored ciphertext and kept. A
                // new or different one is encrypted. With no stored record, GetFTP returns null
                // and the value is encrypted.
                FTP originalFtp = this.GetFTP(id);
                if (originalFtp == null || originalFtp.Password != item.Password)
                {
                    item.Password = EncryptProxy.Encrypt(item.Password);
                }
            }
            item.Id = id;
            // Upsert: an unknown id inserts a new record. The item is returned whatever the write
            // did.
            var result = db.FTP.ReplaceOne(o => o.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });

            return item;
        }


        /// <summary>
        /// Updates an existing FTP entity record in the database
        /// This function is used when a migration takes place and we want to keep the original ids.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool UpdateFTPFromMigration(string id, FTP item)
        {
            // item.Id is not set here, so it must already equal id, since MongoDB rejects a
            // replacement that changes _id. Passwords are stored as given.
            var result = db.FTP.ReplaceOne(o => o.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });

            return result.ModifiedCount >= 1 || result.UpsertedId != null;
        }

    }
}
