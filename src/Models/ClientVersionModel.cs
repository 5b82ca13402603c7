/*
 * Reads and writes ClientVersion documents in a MongoDB collection, reached through a context that
 * the private constructor creates once for the shared instance. Lookups match on stored fields
 * named by strings (Id, Version, Hid, OperatorId, TenantId). A report method groups one tenant's
 * records by version and counts them. Writes set the Id themselves before inserting or upserting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using MongoDB.Bson;
using MongoDB.Driver;


namespace ValraNix.API.Models
{
    public class ClientVersionModel
    {
        /// <summary>
        /// Created on the first GetInstance call and then returned to every later caller, so all
        /// callers share one context.
        /// </summary>
        private static ClientVersionModel instance = null;
        /// <summary>
        /// Filters built from this take field names as strings, which must match the stored
        /// document field names exactly.
        /// </summary>
        private static FilterDefinitionBuilder<ClientVersion> filterBuilder = Builders<ClientVersion>.Filter;
        private IMongoContext context;

        private ClientVersionModel()
        {
            context = new MongoContext();
        }

        public static ClientVersionModel GetInstance()
        {
            if (instance == null)
            {
                instance = new ClientVersionModel();
            }
            return instance;
        }

        public List<ClientVersion> GetClientVersion()
        {
            var clientVersions = context.ClientVersion.Find(c => true).ToList();

            return clientVersions;
        }

        public ClientVersion GetClientVersion(string id)
        {
            var clientVersion = context.ClientVersion.Find(filterBuilder.Eq("Id", id)).FirstOrDefault();

            return clientVersion;
        }

        /// <summary>
        /// Returns true when any record already carries this Version, so true means the name is in
        /// use, not that it is free.
        /// </summary>
        public bool ValidateClientVersionName(string name)
        {
            var clientVersion = context.ClientVersion.Find(filterBuilder.Eq("Version", name)).FirstOrDefault();

            if (clientVersion != null)
                return true;

            return false;
        }


        public ClientVersion ClientVersionByHid(string hid)
        {
            // First throws when no record has this Hid, whereas the FirstOrDefault lookups above
            // return null instead.
            var clientVersion = context.ClientVersion.Find(filterBuilder.Eq("Hid", hid)).First();

            return clientVersion;
        }

        public ClientVersion ClientVersionByHidAndOperatorId(string hid, string operatorId)
        {
            try
            {
                // Any exception here, including none matching both Hid and OperatorId, is caught
                // and turned into a null result.
                var clientVersion = context.ClientVersion.Find(filterBuilder.And(
                    filterBuilder.Eq("Hid", hid),
                    filterBuilder.Eq("OperatorId", operatorId)
                    )).First();
                return clientVersion;
            }
            catch (Exception ex)
            {

                return null;
            }
        }
        public List<ClientVersion> ClientVersionByOperatorId(string operatorId)
        {

            var clientVersions = context.ClientVersion.Find(filterBuilder.Eq("OperatorId", operatorId)).ToList();
            return clientVersions;
        }

        public int LoggedInUsersAmount()
        {
            return 0;
        }

        public List<ReportClientVersion> AmountClientVersionUsed(string tenantId)
        {

            ReportClientVersion reportClientVersion;
            List<ReportClientVersion> reportClientVersions = new List<ReportClientVersion>();
            var clientVersion = context.ClientVersion.Find(filterBuilder.Eq("TenantId", tenantId)).ToList();
            // For example, versions "2.0", "1.0", "2.0" yield ("1.0", 1) then ("2.0", 2), sorted
            // by the version key.
            var result = clientVersion.GroupBy(c => c.Version).Select(c => new
            {
                version = c.Key,
                count = c.Count()
            }).OrderBy(c => c.version);
            foreach (var item in result)
            {
                reportClientVersion = new ReportClientVersion();
                reportClientVersion.version = item.version.ToString();
                reportClientVersion.count = item.count;
                reportClientVersions.Add(reportClientVersion);
            }
            return reportClientVersions;
        }

        public ClientVersion AddClientVersion(ClientVersion item, string tenantId)
        {
            // Any Id already on the incoming item is replaced with a freshly generated ObjectId
            // string.
            item.Id = ObjectId.GenerateNewId().ToString();
            item.TenantId = tenantId;
            context.ClientVersion.InsertOne(item);
            return item;
        }

        public bool RemoveClientVersion(string id)
        {
            var deletedResult = context.ClientVersion.DeleteOne(filterBuilder.Eq("Id", id));
            // True only when exactly one record was deleted; an unmatched id gives false.
            return deletedResult.DeletedCount == 1;
        }

        public ClientVersion UpdateClientVersion(string id, ClientVersion item)
        {
            item.Id = id;
            // With upsert on, a missing id inserts the item, so this also creates records;
            // TenantId is taken from the item as given.
            context.ClientVersion.ReplaceOne(c => c.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            return item;
        }
    }
}
