/*
 * Provides tenant-scoped reads and writes of SSO records kept in a MongoDB collection reached
 * through a shared context. One lazily created instance holds that context, and every method
 * queries the same collection with filters from one static builder. Listings sort by LastModified
 * and return a Page holding offset, max, the page items and the total match count. Writes stamp
 * LastModified and force the caller's tenant onto the record, while removal and replacement check
 * the tenant before touching stored data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using MongoDB.Driver;
using ValraNix.API.Services;
using valranix.Entities;
using ValraNix.API.Entities;
using log4net;

namespace ValraNix.API.Models
{
    public class SSOModel
    {
        private IMongoContext _context;
        /// <summary>
        /// Created on the first call to GetInstance and reused afterwards, so all callers share one
        /// context.
        /// </summary>
        private static SSOModel instance = null;
        private static FilterDefinitionBuilder<SSO> filter = Builders<SSO>.Filter;
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private SSOModel() {
            this._context =  new MongoContext();
        }

        public static SSOModel GetInstance() {
            if(instance == null) {
                instance = new SSOModel();
            }
            return instance;
        }

        public IList<SSO> GetSSOs()
        {            
            return _context.SSOObject.Find(_ => true).SortBy(m => m.LastModified).ToList();
        }

        public Page<SSO> GetSelectedGroups(int offset, int max, string tenantId)
        {
            long count = 0;
            List<SSO> items = new List<SSO>();
            // The literal tenant "Admins" sees the records of every tenant, and any other id is
            // filtered on TenantId. The count runs the same filter without paging, so TotalItems
            // is the number of all matches, not the page length.
            if(tenantId.Equals("Admins"))
            {
                count = _context.SSOObject.Find(_ => true).Count();
                items = _context.SSOObject.Find(_ => true).SortBy(m => m.LastModified)
                        .Limit(max)
                        .Skip(offset).ToList();
            }else{
                count = _context.SSOObject.Find(filter.Eq("TenantId", tenantId)).Count();
                items = _context.SSOObject.Find(filter.Eq("TenantId", tenantId)).SortBy(m => m.LastModified)
                        .Limit(max)
                        .Skip(offset).ToList();
            }

            Page<SSO> page = new Page<SSO>();
            page.CurrentOffset = offset;
            page.Items = items;
            page.TotalItems = (int)count;
            page.CurrentMax = max;
            return page;
        }

        public Page<SSO> Search(string query, int offset, int max, string tenantId)
        {
            int count;
            List<SSO> items;

            // The helper may rewrite query through ref, and only the regex it returns is used
            // below.
            Regex regex = SearchService.TuneUpSearchString(ref query);

            // A record matches when its Details.Name or Description fits the regex and it belongs
            // to tenantId.
            var searchFilter = filter.And(
                filter.Or(
                    filter.Regex("Details.Name", regex),
                    filter.Regex("Description", regex)
                ),
                filter.Eq("TenantId", tenantId)
            );
            items = _context.SSOObject.Find(searchFilter).SortBy(m => m.LastModified)
            .Limit(max)
            .Skip(offset).ToList();

            count = (int)_context.SSOObject.Find(searchFilter).Count();

            Page<SSO> page = new Page<SSO>();
            page.CurrentOffset = offset;
            page.Items = items;
            page.TotalItems = count;
            page.CurrentMax = max;
            return page;
        }

        public SSO GetSSO (string id)
        {
            SSO sso = null;
            try
            {
                // First throws InvalidOperationException when nothing matches, and the catch below
                // turns that into null.
                sso = _context.SSOObject.Find(filter.Eq(sa => sa.Id, id)).First();
            }
            catch (System.ArgumentNullException)
            {
                return null;
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
            
            return sso;
        }

        public SSO GetSSOByTenant (string tenantId)
        {
            
            var sso = _context.SSOObject.Find(filter.Eq(sa => sa.TenantId, tenantId)).ToList();
            // ToList gives an empty list when nothing matches. With several matches, the first in
            // returned order is used.
            if(sso == null || (sso != null && sso.Count == 0))
                return null;

            return sso[0];
        }

        /// <summary>
        /// Returns true only when a record with this Name exists for this tenant. When nothing
        /// matches, First throws, and every exception yields false.
        /// </summary>
        public bool ValidateSSOName(string name, string tenantId)
        {
            bool response = false;
            try
            {
                var sso = _context.SSOObject.Find(filter.And(
                    filter.Eq("Name", name),
                    filter.Eq("TenantId", tenantId)
                )).First();
                if(sso != null)
                    response = true;
                return response;
            }
            catch
            {
                return false;
            }
        }

        public SSO AddSSO(SSO item, string tenantId)
        {
            // The Id, timestamp and tenant in the caller's item are overwritten before the insert.
            item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            item.LastModified = System.DateTime.UtcNow; 
            item.TenantId = tenantId;
            _context.SSOObject.InsertOne(item);
            return item;
        }

        public bool RemoveSSO(string id, string tenantId)
        {
            // Matching on TenantId as well means an id owned by another tenant deletes nothing and
            // returns false.
            FilterDefinition<SSO> filter = Builders<SSO>.Filter.And(Builders<SSO>.Filter.Eq("Id", id), Builders<SSO>.Filter.Eq("TenantId", tenantId));

            DeleteResult actionResult =
            _context.SSOObject.DeleteOne(filter);
                
            return actionResult.DeletedCount == 1;
        }
        
        public bool UpdateSSO(string id, SSO item, string tenantId)
        {

            var sso = GetSSO(id);
            // Example: a stored TenantId of "A" with caller "B" returns false. A missing record,
            // or one with a null TenantId, passes this check, and the upsert below then inserts or
            // replaces it under tenantId.
            if(sso != null && sso.TenantId != null && sso.TenantId != tenantId){
                log.Debug("not authorized to update SSO");
                return false;
            }
            
            item.TenantId = tenantId; 
            item.LastModified = System.DateTime.UtcNow;
            
            var actionResult
            = _context.SSOObject.ReplaceOne(
                n => n.Id.Equals(id)
                , item
                , new UpdateOptions { IsUpsert = true }); 

            return actionResult.ModifiedCount >= 1;
        }

    }
}
