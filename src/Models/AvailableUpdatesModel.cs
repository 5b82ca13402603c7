/*
 * Reads and writes AvailableUpdate documents in MongoDB through one shared model object, with most
 * lookups scoped to a tenant. Every query starts from the static filter builder and runs against
 * the AvailableUpdates collection of the context that the single instance creates. Lookups that
 * use First() throw when nothing matches; some methods catch that, log it and return null, while
 * others log it and rethrow. The paged view and search methods turn entities into
 * AvailableUpdateView objects and fill each view's Groups through GroupModel, so every listed item
 * costs one extra group lookup.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValraNix.API.Entities;

using log4net;
using MongoDB.Driver;
using System.Reflection;
using MongoDB.Bson;
using ValraNix.API.Services;

namespace ValraNix.API.Models
{
    public class AvailableUpdatesModel
    {

        /// <summary>
        /// Created once in the private constructor, so all callers of GetInstance share this
        /// context.
        /// </summary>
        private IMongoContext _context = null;
        private static AvailableUpdatesModel _instance = null;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static and shared by every filter built in this class; filters name fields as strings,
        /// so a renamed entity property is not caught at compile time.
        /// </summary>
        private static FilterDefinitionBuilder<AvailableUpdate> filterBuilder = Builders<AvailableUpdate>.Filter;

        private AvailableUpdatesModel()
        {
            _context = new MongoContext();
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static AvailableUpdatesModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new AvailableUpdatesModel();
            }
            return _instance;
        }

        public List<AvailableUpdate> GetAvailableUpdates()
        {
            return _context.AvailableUpdates.Find(_ => true).ToList();
        }

        /// <summary>
        /// First() throws when no document matches the id; the catch turns that into a logged error
        /// and a null result, which UpdateAvailableUpdate relies on to detect a missing record.
        /// </summary>
        public AvailableUpdate GetAvailableUpdate(string id)
        {
            try
            {
                return _context.AvailableUpdates.Find(filterBuilder.Eq("Id", id)).First();
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesModel.GetAvailableUpdate" + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Runs two queries with the same tenant filter: one counts every match for TotalItems, the
        /// other fetches one page. MongoDB applies skip before limit whatever the call order, so
        /// offset 20 with max 10 returns the tenant's matches 21 to 30. Errors are logged and
        /// rethrown, so convertToView never sees a null list.
        /// </summary>
        public Page<AvailableUpdateView> GetAvailableUpdatesView(int offset, int max, string tenantId)
        {
            Page<AvailableUpdateView> page = new Page<AvailableUpdateView>();
            long total = 0;
            List<AvailableUpdate> items = null;
            try
            {
                total = _context.AvailableUpdates.Find(filterBuilder.Eq("TenantId", tenantId)).Count();
                items = _context.AvailableUpdates.Find(filterBuilder.Eq("TenantId", tenantId)).Limit(max).Skip(offset).ToList();
            }
            catch (Exception ex)
            {
                log.Error("AvailableUpdatesModel.GetAvailableUpdatesView" + ex.ToString());
                throw ex;
            }
            var views = convertToView(items);
            page.TotalItems = (int)total;
            page.CurrentMax = max;
            page.CurrentOffset = offset;
            page.Items = views;
            return page;
        }

        /// <summary>
        /// When the query parses as a date, the first pass matches documents published on or after
        /// that date or whose Name, Path or Description matches the query as a regex. If that finds
        /// nothing, or the query is not a date, a second pass matches only the three text fields
        /// against the pattern from SearchService.TuneUpSearchString, which takes the query by ref
        /// and may change it. TotalItems is the size of the returned page, at most max, and
        /// CurrentMax and CurrentOffset stay unset.
        /// </summary>
        public Page<AvailableUpdateView> Search(string query, int offset, int max, string tenantId)
        {
            Page<AvailableUpdateView> page = new Page<AvailableUpdateView>();
            long total = 0;
            bool isDate = DateService.isDate(query);
            List<AvailableUpdate> allItems = new List<AvailableUpdate>();
            if (isDate)
            {
                var newDate = DateService.string2DateTime(query);
                // The format string is the query text itself, so the regex pattern comes straight
                // from what the caller typed.
                var createdAtFilter = Builders<AvailableUpdate>.Filter.Regex("Name", string.Format("" + query + "", query));
                var nameFilter = Builders<AvailableUpdate>.Filter.Regex("Path", string.Format("" + query + "", query));
                var descriptionFilter = Builders<AvailableUpdate>.Filter.Regex("Description", string.Format("" + query + "", query));

                var items = filterBuilder.And(
                    filterBuilder.Or(
                        filterBuilder.Gte("PublishedOn", newDate),
                        createdAtFilter,
                        nameFilter,
                        descriptionFilter
                    ), filterBuilder.Eq("TenantId", tenantId)
                );
                allItems = _context.AvailableUpdates.Find(items).Limit(max).Skip(offset).ToList();
                total = allItems.Count();
            }
            // Also true when the date pass ran but found nothing, so a date-like query that
            // matches no field still gets the text search.
            if (allItems.Count() == 0)
            {
                var regex = SearchService.TuneUpSearchString(ref query);
                FilterDefinition<AvailableUpdate> nameFilter = Builders<AvailableUpdate>.Filter.Regex("Name", string.Format("" + regex + "", regex));
                FilterDefinition<AvailableUpdate> pathFilter = Builders<AvailableUpdate>.Filter.Regex("Path", string.Format("" + regex + "", regex));
                FilterDefinition<AvailableUpdate> descriptionFilter = Builders<AvailableUpdate>.Filter.Regex("Description", string.Format("" + regex + "", regex));

                allItems = _context.AvailableUpdates.Find(
                    filterBuilder.And(
                        filterBuilder.Or(
                            nameFilter,
                            pathFilter,
                            descriptionFilter
                    ), filterBuilder.Eq("TenantId", tenantId))).Limit(max).Skip(offset).ToList();

                total = allItems.Count();

            }
            var views = convertToView(allItems);
            page.TotalItems = (int)total;
            page.Items = views;
            return page;
        }

        /// <summary>
        /// Copies the display fields one by one, so a field added to both types must be added here
        /// too. Group lookup uses the view's Id, which was just copied from the entity.
        /// </summary>
        private static List<AvailableUpdateView> convertToView(List<AvailableUpdate> items)
        {
            var views = new List<AvailableUpdateView>();
            foreach (AvailableUpdate update in items)
            {
                var availableUpdateView = new AvailableUpdateView();
                availableUpdateView.Id = update.Id;
                availableUpdateView.Name = update.Name;
                availableUpdateView.Description = update.Description;
                availableUpdateView.PublishedOn = update.PublishedOn;
                availableUpdateView.Version = update.Version;
                availableUpdateView.Path = update.Path;

                availableUpdateView.Groups = GroupModel.GetInstance().GetGroupsByUpdate(availableUpdateView.Id).ToList();
                views.Add(availableUpdateView);
            }

            return views;
        }

        /// <summary>
        /// Needs both the id and the tenant to match. Unlike GetAvailableUpdate, a miss is logged
        /// and rethrown, not turned into null.
        /// </summary>
        public AvailableUpdate GetAvailableUpdates(string id, string tenantId)
        {
            AvailableUpdate availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.And(
                    filterBuilder.Eq("Id", id),
                    filterBuilder.Eq("TenantId", tenantId))).First();
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesModel.GetAvailableUpdates" + e.ToString());
                throw e;
            }
            return availableUpdate;
        }

        /// <summary>
        /// First() throws when no document has this version for the tenant; the error is logged and
        /// rethrown.
        /// </summary>
        public AvailableUpdate GetAvailableUpdateByVersionAndTenantId(string version, string tenantId)
        {
            AvailableUpdate availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.And(
                    filterBuilder.Eq("Version", version),
                    filterBuilder.Eq("TenantId", tenantId))).First();
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesModel.GetAvailableUpdateByVersionAndTenantId" + e.ToString());
                throw e;
            }
            return availableUpdate;
        }

        /// <summary>
        /// Not scoped to a tenant, so with the same name in several tenants the first document the
        /// server returns wins.
        /// </summary>
        public AvailableUpdate GetAvailableUpdateByName(string name)
        {
            AvailableUpdate availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.Eq("Name", name)).First();
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesModel.GetAvailableUpdateByName" + e.ToString());
                throw e;
            }
            return availableUpdate;
        } 

        /// <summary>
        /// Looks the file up by the Path field; a miss is logged and rethrown.
        /// </summary>
        public AvailableUpdate GetAvailableUpdateByFileName(string fileName)
        {
            AvailableUpdate availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.Eq("Path", fileName)).First();
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdateModel.GetAvailableUpdateByFileName" + e.ToString());
                throw e;
            }
            return availableUpdate;
        }

        /// <summary>
        /// Returns null instead of throwing when no document has this name for the tenant.
        /// </summary>
        public AvailableUpdate GetAvailableUpdateByNameAndTenantId(string name, string tenantId)
        {
            AvailableUpdate availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.And(
                    filterBuilder.Eq("Name", name),
                    filterBuilder.Eq("TenantId", tenantId))).First();
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdateModel.GetAvailableUpdateByNameAndTenantId" + e.ToString());
                return null;
            }
            return availableUpdate;
        }

        /// <summary>
        /// Matches documents that have both this version and this name, or this path, and excludes
        /// the document whose _id equals id. Example: version "2", name "A", path "a.zip" returns
        /// every other document with version "2" and name "A", plus any whose path is "a.zip".
        /// Returns an empty list rather than throwing when nothing matches.
        /// </summary>
        public List<AvailableUpdate> GetAvailableUpdateByVersionAndByNameAndByFileName(string version, string name, string fileName, string id)
        {
            List<AvailableUpdate> availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.And(filterBuilder.Or(
                    filterBuilder.And(
                        filterBuilder.Eq("Version", version),
                        filterBuilder.Eq("Name", name)),
                    filterBuilder.Eq("Path", fileName)),
                    filterBuilder.Ne("_id", id))).ToList();


            }
            catch (Exception e)
            {
                log.Error("AvailableUpdateModel.GetAvailableUpdateByVersionAndByNameAndByFileName" + e.ToString());
                throw e;
            }
            return availableUpdate;
        }

        /// <summary>
        /// Same version-and-name-or-path test as above, limited to one tenant and returning only
        /// the first match; a miss is logged and rethrown.
        /// </summary>
        public AvailableUpdate GetAvailableUpdateByVersionAndByNameAndByFileNameAndTenantId(string version, string name, string fileName, string tenantId)
        {
            AvailableUpdate availableUpdate = null;
            try
            {
                availableUpdate = _context.AvailableUpdates.Find(filterBuilder.And(filterBuilder.Or(
                    filterBuilder.And(
                        filterBuilder.Eq("Version", version),
                        filterBuilder.Eq("Name", name)),
                    filterBuilder.Eq("Path", fileName)),
                    filterBuilder.Eq("TenantId", tenantId))).First();


            }
            catch (Exception e)
            {
                log.Error("AvailableUpdateModel.GetAvailableUpdateByVersionAndByNameAndByFileNameAndTenantId" + e.ToString());
                throw e;
            }
            return availableUpdate;
        }

        /// <summary>
        /// The single-clause Or and And reduce to a plain equality, so this counts all documents
        /// with the version across every tenant.
        /// </summary>
        public long GetAvailableUpdateByVersion(string version)
        {
            long count = _context.AvailableUpdates.Find(filterBuilder.And(filterBuilder.Or(
                    filterBuilder.Eq("Version", version))
                    )).Count();
            return count;
        }

        /// <summary>
        /// Replaces the caller's Id, PublishedOn, TenantId, Path and Version before inserting. Path
        /// and Version always start as "-1" whatever the caller sent, and the same object, now
        /// changed, is returned.
        /// </summary>
        public AvailableUpdate AddAvailableUpdate(AvailableUpdate item, string tenantId)
        {
            item.Id = ObjectId.GenerateNewId().ToString();
            item.PublishedOn = DateTime.UtcNow;
            item.TenantId = tenantId;
            item.Path = "-1";
            item.Version = "-1";
            _context.AvailableUpdates.InsertOne(item);
            return item;
        }

        public bool RemoveAvailableUpdate(string id)
        {
            DeleteResult result = null;
            try
            {
                result = _context.AvailableUpdates.DeleteOne(filterBuilder.Eq("Id", id));
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesModel.RemoveAvailableUpdate" + e.ToString());
                throw e;
            }
            // DeleteOne removes at most one document, so this is false only when no document had
            // the id.
            return result.DeletedCount == 1;
        }


        /// <summary>
        /// Loads the stored record without a tenant filter, then refuses the change unless it
        /// exists and its TenantId equals the caller's. On a match it forces Id and TenantId onto
        /// the new item so the replacement keeps the same identity and tenant.
        /// </summary>
        public AvailableUpdate UpdateAvailableUpdate(string id, AvailableUpdate item, string tenantId)
        {
            AvailableUpdate availableUpdateDB = default(AvailableUpdate);
            try
            {
                availableUpdateDB = GetAvailableUpdate(id);
            }
            catch (Exception)
            {
                throw;
            }
            // A stored record with a null TenantId is rejected too, so such records cannot be
            // changed through this method.
            if (availableUpdateDB == null || availableUpdateDB.TenantId == null || (availableUpdateDB.TenantId != null && availableUpdateDB.TenantId != tenantId))
            {
                log.Debug("No se puede actualizar registro se encuentran diferencia en el TenantId");
                return null;
            }
            item.Id = id;
            item.TenantId = tenantId;
            // The whole document is replaced, so any field left null on item is also null in the
            // database. Upsert inserts the item if the record was removed after the check above.
            ReplaceOneResult result = _context.AvailableUpdates.ReplaceOne(
                filter: g => g.Id.Equals(id), replacement: item, options: new UpdateOptions { IsUpsert = true });
            return item;
        }

    }
}
