/*
 * Reads and writes speed dial documents in the MongoDB SpeedDial collection through one
 * MongoContext, held by a lazily created singleton that callers reach via GetInstance. Listing
 * methods turn stored documents into SpeedDialView rows, setting HasSpeedDialUsers from whether
 * the directory user list is non-empty. Paged queries run a Count and then a sorted, limited find
 * with the same filter, and return both in a Page. Single-record lookups catch exceptions and
 * return null, and GetSpeedDialByGroup and UpdateSpeedDial treat that null as not found. Only some
 * methods filter by tenant: the all-records, by-id, by-owner, by-name and delete methods do not.
 */
using ValraNix.API.Entities;
using ValraNix.API.Services;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;

namespace ValraNix.API.Models
{
    public class SpeedDialModel
    {
        /// <summary>
        /// Static logger named after the declaring type, shared by every instance; only
        /// UpdateSpeedDial writes to it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set once in the private constructor, so every caller of GetInstance works through this
        /// same context.
        /// </summary>
        private IMongoContext db;

        /// <summary>
        /// Stays null until the first GetInstance call; later calls return the object created then.
        /// </summary>
        private static SpeedDialModel instance = null;

        private SpeedDialModel()
        {
            db = new MongoContext();
        }

        public static SpeedDialModel GetInstance()
        {
            if (instance == null)
            {
                instance = new SpeedDialModel();
            }
            return instance;
        }

        /// <summary>
        /// Returns every stored speed dial across all tenants as view rows, mapped the same way as
        /// ToListView.
        /// </summary>
        public List<SpeedDialView> GetSpeedDial()
        {
            // An always-true predicate, so the find matches every document in the collection.
            var rangeFilter = Builders<SpeedDial>.Filter.Where(p => true);
            var SpeedDialList = db.SpeedDial.Find(rangeFilter).ToList();
            var res = new List<SpeedDialView>();
            foreach (var item in SpeedDialList)
            {
                var speedDialSet = new SpeedDialView();
                speedDialSet.Name = item.Name;
                speedDialSet.Description = item.Description;
                speedDialSet.Id = item.Id;
                speedDialSet.LastModified = item.LastModified;
                // Derived from the embedded user list rather than a stored flag: a null list or a
                // list of 0 users gives false, a list of 2 users gives true.
                speedDialSet.HasSpeedDialUsers = item.SpeedDialDirectoryUsers != null && item.SpeedDialDirectoryUsers.Count > 0;
                res.Add(speedDialSet);
            }
            return res;
        }
        /// <summary>
        /// Same unfiltered read as GetSpeedDial(), but returns the stored entities instead of view
        /// rows.
        /// </summary>
        public List<SpeedDial> GetAllSpeedDial()
        {
            var rangeFilter = Builders<SpeedDial>.Filter.Where(p => true);

            var SpeedDialList = db.SpeedDial.Find(rangeFilter).ToList();

            return SpeedDialList;
        }

        public List<SpeedDial> GetAllSpeedDialByTenantId(string tenantId)
        {
            var SpeedDialList = db.SpeedDial.Find(Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)).ToList();
            return SpeedDialList;
        }

        /// <summary>
        /// Returns one page of a tenant's speed dials whose HasSpeedDialUsers field is absent or
        /// false, sorted by Name, with the total match count for paging.
        /// </summary>
        public Page<SpeedDialView> GetPublicSpeedDial(int offset, int max, string tenantId)
        {
            List<SpeedDial> speedDials;
            List<SpeedDialView> res;
            // The count uses the same filter as the page query below, so TotalItems covers all
            // matching records, not just this page.
            var count = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                Builders<SpeedDial>.Filter.Eq("TenantId", tenantId),
                Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false))
                )).Count();

            // The server applies skip before limit whatever order they are chained in, so offset
            // 20 and max 10 return the 21st to 30th names in sorted order.
            speedDials =
                db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                Builders<SpeedDial>.Filter.Eq("TenantId", tenantId),
                // Match SpeedDialUsers that do not exist or is false
                Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false))
                )).SortBy(p => p.Name)
                .Limit(max)
                .Skip(offset)
                .ToList();

            res = ToListView(speedDials);

            var page = new Page<SpeedDialView>();
            page.Items = res;
            // The server count is a long and is narrowed to int for the Page.
            page.TotalItems = (int)count;
            page.CurrentMax = max;
            page.CurrentOffset = offset;

            return page;
        }

        /// <summary>
        /// Copies Name, LastModified, Id and Description into view rows and derives
        /// HasSpeedDialUsers from the directory user list; an empty input gives an empty list.
        /// </summary>
        private static List<SpeedDialView> ToListView(List<SpeedDial> speedDials)
        {
            List<SpeedDialView> res;
            res = new List<SpeedDialView>();
            foreach (var item in speedDials)
            {
                var speedDialSet = new SpeedDialView();
                speedDialSet.Name = item.Name;
                speedDialSet.LastModified = item.LastModified;
                speedDialSet.Id = item.Id;
                speedDialSet.Description = item.Description;
                speedDialSet.HasSpeedDialUsers = item.SpeedDialDirectoryUsers != null && item.SpeedDialDirectoryUsers.Count > 0;
                res.Add(speedDialSet);
            }

            return res;
        }

        /// <summary>
        /// Finds a tenant's speed dials whose HasSpeedDialUsers field is absent or false and whose
        /// Name or Description contains the query, newest LastModified first. If that page comes
        /// back empty, it retries once with a regex built by SearchService.TuneUpSearchString.
        /// </summary>
        public Page<SpeedDialView> Search(string query, int offset, int max, string tenantId)
        {
            List<SpeedDial> speedDials = new List<SpeedDial>();
            long count = 0;
            // A query that DateService accepts as a date also matches records modified after that
            // date, besides the text match on Name and Description.
            if (DateService.isDate(query))
            {
                DateTime date = DateService.string2DateTime(query);
                // The query is escaped so its characters match literally and case is ignored:
                // "sales" becomes ^.*sales.*$ and matches "Main Sales Line".
                BsonRegularExpression regex = BsonRegularExpression.Create(new Regex("^.*" + Regex.Escape(query) + ".*$", RegexOptions.IgnoreCase));
                // Three conditions are ANDed: flag absent or false, any one of the three match
                // alternatives, and the tenant.
                count = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                    Builders<SpeedDial>.Filter.Or(
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),
                        Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false)
                        ),
                    Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Regex("Name", regex), Builders<SpeedDial>.Filter.Regex("Description", regex), Builders<SpeedDial>.Filter.Gt("LastModified", date))
                    , Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)

                )).Count();

                speedDials =
                    db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                    Builders<SpeedDial>.Filter.Or(
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),
                        Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false)
                        ), Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Regex("Name", regex), Builders<SpeedDial>.Filter.Regex("Description", regex), Builders<SpeedDial>.Filter.Gt("LastModified", date))
                    , Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)

                    )).SortByDescending(x => x.LastModified)
                    .Limit(max)
                    .Skip(offset)
                    .ToList();
            }
            else
            {
                // A null query becomes the empty string, giving ^.*.*$, which matches any Name, so
                // every flagged-out record of the tenant is returned.
                BsonRegularExpression regex = BsonRegularExpression.Create(new Regex("^.*" + Regex.Escape(query ?? "") + ".*$", RegexOptions.IgnoreCase));

                count = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                    Builders<SpeedDial>.Filter.Or(
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false)
                        ),
                    Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Regex("Name", regex), Builders<SpeedDial>.Filter.Regex("Description", regex)
                    )
                    , Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)

                )).Count();

                speedDials =
                    db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                    Builders<SpeedDial>.Filter.Or(
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false)
                        ),
                    Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Regex("Name", regex), Builders<SpeedDial>.Filter.Regex("Description", regex)
                    )
                    , Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)

                    )).SortByDescending(x => x.LastModified)
                    .Limit(max)
                    .Skip(offset)
                    .ToList();
            }

            // Checks only the size of the returned page, so this retry also runs when offset lies
            // past the last match of the first pass.
            if (speedDials.Count == 0)
            {
                // Receives query by ref, so query may hold a changed value afterwards; only the
                // returned regex is used in the retry filters.
                var rgx = SearchService.TuneUpSearchString(ref query);

                // Replaces the first pass's count, so TotalItems always describes whichever pass
                // produced the returned items.
                count = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                    Builders<SpeedDial>.Filter.Or(
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false)
                        ),
                    Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Regex("Name", rgx), Builders<SpeedDial>.Filter.Regex("Description", rgx))
                                       , Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)

                )).Count();

                speedDials =
                    db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(
                    Builders<SpeedDial>.Filter.Or(
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Not(Builders<SpeedDial>.Filter.Exists("HasSpeedDialUsers", true)),
                        // Match SpeedDialUsers that do not exist or is false
                        Builders<SpeedDial>.Filter.Eq("HasSpeedDialUsers", false)
                        ),
                    Builders<SpeedDial>.Filter.Or(Builders<SpeedDial>.Filter.Regex("Name", rgx), Builders<SpeedDial>.Filter.Regex("Description", rgx))
                    , Builders<SpeedDial>.Filter.Eq("TenantId", tenantId)
                    )).SortByDescending(x => x.LastModified)
                    .Limit(max)
                    .Skip(offset)
                    .ToList();
            }
            var res = ToListView(speedDials);

            // Only Items and TotalItems are set here; CurrentMax and CurrentOffset keep their
            // defaults, unlike GetPublicSpeedDial.
            var page = new Page<SpeedDialView>();
            page.Items = res;
            page.TotalItems = (int)count;

            return page;
        }

        /// <summary>
        /// First throws when nothing matches; the catch turns that, and any other failure of the
        /// query, into a null result.
        /// </summary>
        public SpeedDial GetSpeedDial(string id)
        {
            try
            {
                var speedDial = db.SpeedDial.Find(Builders<SpeedDial>.Filter.Eq("Id", id)).First();
                return speedDial;
            } catch (Exception)
            {
                return null;
            }
            
        }
        
        /// <summary>
        /// Resolves a group's speed dial ids one query per id; returns null when the group is not
        /// found or its SpeedDials list is null.
        /// </summary>
        public List<SpeedDial> GetSpeedDialByGroup(string id)
        {
            var speedDialMemList = new List<SpeedDial>();

            var group = GroupModel.GetInstance().GetGroup(id);
            if (group == null)
            {
                return null;
            }

            if (group.SpeedDials != null)
            {
                foreach (var memberId in group.SpeedDials)
                {
                    // Ids with no matching document come back null and are skipped, so the result
                    // can be shorter than the group's list.
                    var speedDial = GetSpeedDial(memberId);
                    if(speedDial != null)
                    {
                        speedDialMemList.Add(speedDial);
                    }    
                }
            }
            else
            {
                return null;
            }
            
            return speedDialMemList;
        }

        /// <summary>
        /// Collects all speed dials whose Owner equals the given id into a new list, with no tenant
        /// filter; no matches give an empty list.
        /// </summary>
        public List<SpeedDial> GetSpeedDialByOperator(string id)
        {
            var speedDialMemList = new List<SpeedDial>();

            var ownedSpeedDials = db.SpeedDial.Find(Builders<SpeedDial>.Filter.Eq("Owner", id)).ToList();


            if (ownedSpeedDials != null)
            {
                foreach (var speedDial in ownedSpeedDials)
                { 
                    speedDialMemList.Add(speedDial);
                }

            }
            else
            {
                return null;
            }

            return speedDialMemList;
        }

        /// <summary>
        /// Matches on Name alone across all tenants, so with duplicate names the first document the
        /// server returns wins; null when none match.
        /// </summary>
        public SpeedDial GetSpeedDialByName(string name)
        {
            try
            {
                var speedDial = db.SpeedDial.Find(Builders<SpeedDial>.Filter.Eq("Name", name)).First();
                return speedDial;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same first-match rule as GetSpeedDialByName, limited to one tenant.
        /// </summary>
        public SpeedDial GetSpeedDialByNameAndTenantId(string name, string tenantId)
        {
            try
            {
                var speedDial = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(Builders<SpeedDial>.Filter.Eq("Name", name), Builders<SpeedDial>.Filter.Eq("TenantId", tenantId))).First();
                return speedDial;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Requires IsPrivate to be stored as false; a document with no IsPrivate field does not
        /// match this equality.
        /// </summary>
        public SpeedDial GetSpeedDialByNameAndTenantIdAndPublic(string name, string tenantId)
        {
            try
            {
                var speedDial = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(Builders<SpeedDial>.Filter.Eq("Name", name), Builders<SpeedDial>.Filter.Eq("TenantId", tenantId), Builders<SpeedDial>.Filter.Eq("IsPrivate", false) )).First();
                return speedDial;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The private counterpart: name and tenant must match, IsPrivate must be true and Owner
        /// must equal the given owner.
        /// </summary>
        public SpeedDial GetSpeedDialByNameAndOwnerTenantId(string name, string tenantId, string owner)
        {
            try
            {
                var speedDial = db.SpeedDial.Find(Builders<SpeedDial>.Filter.And(Builders<SpeedDial>.Filter.Eq("Name", name), Builders<SpeedDial>.Filter.Eq("TenantId", tenantId),Builders<SpeedDial>.Filter.Eq("IsPrivate",true),Builders<SpeedDial>.Filter.Eq("Owner", owner) )).First();
                return speedDial;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mutates the passed item and returns that same object after inserting it; any Id the
        /// caller set is overwritten.
        /// </summary>
        public SpeedDial AddSpeedDial(SpeedDial item, string tenantId)
        {
            // A freshly generated ObjectId in its string form becomes the key, so inserts never
            // reuse a caller-supplied id.
            item.Id = ObjectId.GenerateNewId().ToString();
            item.TenantId = tenantId;
            db.SpeedDial.InsertOne(item);
            return item;
        }

        /// <summary>
        /// Deletes by id without checking the tenant; true only when exactly one document was
        /// removed, false when the id matched nothing.
        /// </summary>
        public bool RemoveSpeedDial(string id)
        {
            var filter = Builders<SpeedDial>.Filter.Eq("Id", id);
            var deleteResult = db.SpeedDial.DeleteOne(filter);
            return deleteResult.DeletedCount == 1;
        }

        /// <summary>
        /// Replaces a stored speed dial with item, only after confirming the record exists, has a
        /// tenant and belongs to the calling tenant.
        /// </summary>
        public bool UpdateSpeedDial(string id, SpeedDial item, string tenantId)
        {
            // GetSpeedDial returns null on a miss or a query failure, and both lead to the false
            // result below.
            var tmpItem = GetSpeedDial(id);
            if(tmpItem == null || tmpItem.TenantId == null)
            {
                log.Debug("speed dialset does not exist");
                return false;
            }
            if(tmpItem.TenantId != tenantId)
            {
                log.Debug("speed dialset belongs to different tenant");
                return false;
            }
            // The timestamp is refreshed on every update and the tenant is forced to the caller's,
            // so the replacement cannot move the record to another tenant.
            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;

            // The whole stored document is replaced by item, so fields the caller left unset are
            // not kept from the old version.
            var updateResult = db.SpeedDial.ReplaceOne(x => x.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            // ModifiedCount counts changed existing documents; since LastModified changes on each
            // call, a matched record is normally reported as modified.
            return (updateResult.ModifiedCount >= 1);
        }
    }

}
