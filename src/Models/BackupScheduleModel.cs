/*
 * Stores, lists, searches and checks backup schedules in a MongoDB collection through one shared
 * instance. Lists and search results are sorted by LastModified and turned into view objects, with
 * one FTP lookup and one user lookup per schedule. Lookups and existence checks return null or
 * false when the driver throws, including when nothing matches. Add and update shift the next
 * backup time by the local UTC offset before writing and shift it back on the caller's object
 * afterwards, so the stored value and the returned value differ by that offset.
 * calculateNextBackupDate works out the next run for UpdateSchedule from the frequency, the start
 * date and the current local time.
 */
using ValraNix.API.Entities;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ValraNix.API.Models
{
    /// <summary>
    /// This class defines the model type with all function related to Backup Schedule.
    /// </summary>
    public class BackupScheduleModel
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IMongoContext db;
        private static BackupScheduleModel _instance = null;
        /// <summary>
        /// These three keys are compared with string.Equals in calculateNextBackupDate, so the
        /// match is exact and case-sensitive; any other frequency leaves the date unchanged there.
        /// </summary>
        private static string FREQUENCY_DAILY = "frequencyDaily";
        private static string FREQUENCY_WEEKLY = "frequencyWeekly";
        private static string FREQUENCY_MONTHLY = "frequencyMonthly";
        /// <summary>
        /// A single filter builder shared by every query in the class.
        /// </summary>
        private static FilterDefinitionBuilder<BackupSchedule> filter = Builders<BackupSchedule>.Filter;

        private BackupScheduleModel()
        {
            db = new MongoContext();
        }

        /// <summary>
        /// The instance is created on the first call, together with its MongoContext, and the same
        /// object is returned on every later call.
        /// </summary>
        public static BackupScheduleModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new BackupScheduleModel();
            }
            return _instance;
        }

        /// <summary>
        /// The list of all schedules. 
        /// </summary>
        public IList<BackupScheduleView> GetScheduleList()
        {
            // Schedules whose createdBy equals the SuperAdmin authority name are left out, and the
            // rest are sorted by LastModified, oldest first.
            var schedules = db.BackupSchedules.Find(filter.Ne(s => s.createdBy, Authority.SuperAdmin.ToString()))
               .SortBy(r => r.LastModified)
               .ToList();
            return ToBackupScheduleViews(schedules);
        }

        /// <summary>
        /// Uses the same filter and order as GetScheduleList but returns the stored entities
        /// without building views.
        /// </summary>
        public IList<BackupSchedule> GetAllSchedules()
        {
            return db.BackupSchedules.Find(filter.Ne(s => s.createdBy, Authority.SuperAdmin.ToString()))
                .SortBy(r => r.LastModified)
                .ToList();
        }

        /// <summary>
        /// Change List<BackupSchedule> to List<BackupScheduleView>
        /// </summary>
        private static List<BackupScheduleView> ToBackupScheduleViews(List<BackupSchedule> schedules)
        {
            var views = new List<BackupScheduleView>();

            foreach (BackupSchedule schedule in schedules)
            {
                BackupScheduleView view = new BackupScheduleView();
                view.frequency = schedule.frequency;
                view.statusDescription = schedule.statusDescription;
                view.Name = schedule.Name;
                view.startDate = schedule.startDate;
                // An empty BaseEntity is the fallback, so Location is never null when the FTP
                // lookup finds nothing.
                view.Location = new BaseEntity();

                view.status = schedule.status.ToString();
                view.startTypeTime = schedule.startTypeTime;
                BaseEntity location = FTPModel.GetInstance().GetFTPForGenericView(schedule.storeLocation);
                if (location != null)
                {
                    view.Location = location;
                }
                view.startMinTime = schedule.startMinTime;

                view.LastModified = schedule.LastModified;
                view.Id = schedule.Id;
                view.startHsTime = schedule.startHsTime;

                // The stored value is converted to local time for display.
                view.nextBackupDate = schedule.nextBackupDate.ToLocalTime();

                view.User = new BaseEntity();
                // The result of the user lookup replaces the empty entity created just above,
                // whatever that lookup returns.
                view.User = UserModel.GetInstance().GetUserForGenericView(schedule.createdBy);

                views.Add(view);

            }
            return views;
        }

        /// <summary>
        /// Search a BackupScheduleView element by query text.
        /// </summary>
        /// <param name="query">Search query text.</param>
        public List<BackupScheduleView> Search(string query)
        {
            List<BackupSchedule> result = new List<BackupSchedule>();

            // A query that DateService accepts as a date also matches schedules modified on or
            // after that date, as well as text matches. Unlike the list methods, neither branch
            // filters out SuperAdmin schedules.
            if (DateService.isDate(query))
            {
                DateTime date = DateService.string2DateTime(query);
                // The raw query is placed inside a case-insensitive pattern, and each field filter
                // below wraps that pattern's string form in ".*" again.
                BsonRegularExpression pattern = BsonRegularExpression.Create(new Regex(".*" + query + ".*", RegexOptions.IgnoreCase));
                var nameFilter = Builders<BackupSchedule>.Filter.Regex(x => x.Name,
                        new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                var frequencyFilter = Builders<BackupSchedule>.Filter.Regex(x => x.frequency,
                       new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                var statusDescriptionFilter = Builders<BackupSchedule>.Filter.Regex(x => x.statusDescription,
                      new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                var statusErrDescFilter = Builders<BackupSchedule>.Filter.Regex(x => x.statusErrDesc,
                    new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                result = db.BackupSchedules.Find(filter.Or(
                                                        filter.Gte(p => p.LastModified, date),
                                                        nameFilter, frequencyFilter, statusDescriptionFilter, statusErrDescFilter
                                                        )
                                                    )
                                           .SortBy(r => r.LastModified)
                                           .ToList();
            }
            else
            {
                // TuneUpSearchString receives the query by ref and returns the Regex whose string
                // form is wrapped in ".*" for each field.
                Regex pattern = SearchService.TuneUpSearchString(ref query);
                var nameFilter = Builders<BackupSchedule>.Filter.Regex(x => x.Name,
                        new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                var frequencyFilter = Builders<BackupSchedule>.Filter.Regex(x => x.frequency,
                       new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                var statusDescriptionFilter = Builders<BackupSchedule>.Filter.Regex(x => x.statusDescription,
                      new BsonRegularExpression(string.Format(".*{0}.*", pattern)));

                var statusErrDescFilter = Builders<BackupSchedule>.Filter.Regex(x => x.statusErrDesc,
                    new BsonRegularExpression(string.Format(".*{0}.*", pattern)));


                // A schedule is returned when any one of the four text fields matches.
                result = db.BackupSchedules.Find(filter.Or(nameFilter, frequencyFilter, statusDescriptionFilter, statusErrDescFilter))
                                           .SortBy(r => r.LastModified)
                                           .ToList();
            }
                                  
            var backupViewSchedules = ToBackupScheduleViews(result);
            return backupViewSchedules;
        }      

        /// <summary>
        /// Get one Schedule by id
        /// </summary>
        /// <param name="id">Schedule ID</param>
        public BackupSchedule GetSchedule(string id)
        {
            try
            {
                // Single throws when there is no match or more than one, so both cases, and any
                // driver error, give null.
                return db.BackupSchedules.Find(filter.Eq(c => c.Id, id)).Single();
            }
            catch
            {
                return null;
            }
        }

        public bool ValidateScheduleForLocation(string id)
        {
            bool hasSchedule = false;
            BackupSchedule schedule = null;

            try
            {
                // First throws when no schedule uses this storage location, so the result is true
                // only if at least one schedule points at it.
                schedule = db.BackupSchedules.Find(filter.Eq(c => c.storeLocation, id)).First();
            }
            catch
            {
                schedule = null;
            }

            if (schedule != null) hasSchedule = true;

            return hasSchedule;
        }

        public BackupSchedule AddSchedule(BackupSchedule item)
        {
            // The offset is read for the current instant, so it follows the local time zone's
            // daylight-saving state at call time.
            TimeSpan localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            // Seconds and smaller parts are dropped, and the offset is added before storing. For
            // example, with +02:00, 10:30:45 is stored as 12:30:00.
            item.nextBackupDate = new DateTime(item.nextBackupDate.Year, item.nextBackupDate.Month, item.nextBackupDate.Day, item.nextBackupDate.Hour, item.nextBackupDate.Minute, 0).Add(localOffset);

            // A fresh ObjectId string is always assigned, so any Id the caller set is overwritten.
            item.Id = ObjectId.GenerateNewId().ToString();

            db.BackupSchedules.InsertOne(item);

            // Subtracting the same offset restores the caller's minute-truncated time, so with the
            // example above the returned item shows 10:30:00.
            item.nextBackupDate = new DateTime(item.nextBackupDate.Year, item.nextBackupDate.Month, item.nextBackupDate.Day, item.nextBackupDate.Hour, item.nextBackupDate.Minute, 0).Subtract(localOffset);

            return item;
        }

        /// <summary>
        /// Returns true when another schedule already has the same frequency, storage location and
        /// start date. First throws when none match, which gives false.
        /// </summary>
        public bool ValidateSchedule(BackupSchedule schedule)
        {
            bool valid = false;
            try
            {
                var r = db.BackupSchedules.Find(
                    filter.And(
                        filter.Eq(c => c.frequency, schedule.frequency),
                        filter.Eq(c => c.storeLocation, schedule.storeLocation),
                        filter.Eq(c => c.startDate, schedule.startDate)
                    )
                ).First();
                valid = true;
            }
            catch
            {
                return false;
            }

            return valid;
        }

        /// <summary>
        /// Returns true only when a schedule with the same frequency, location and start date
        /// exists and has a different Id. It returns false when none match, when the match has the
        /// same Id, or when the given Id is null.
        /// </summary>
        public bool ValidateScheduleForUpdate(BackupSchedule schedule)
        {
            bool valid = false;
            BackupSchedule stored;
            try
            {
                stored = db.BackupSchedules.Find(
                    filter.And(
                        filter.Eq(c => c.frequency, schedule.frequency),
                        filter.Eq(c => c.storeLocation, schedule.storeLocation),
                        filter.Eq(c => c.startDate, schedule.startDate)
                    )
                ).First();

                if (stored != null)
                {
                    if (schedule.Id != null)
                    {
                        if (schedule.Id != stored.Id)
                            valid = true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return valid;
        }

        public bool ValidateScheduleName(string name)
        {
            //true then exist the document
            //false dont exist the document

            try
            {
                // The name must match exactly, with case-sensitive equality.
                var result = db.BackupSchedules.Find(
                    filter.Eq(c => c.Name, name)
                ).First();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool RemoveSchedule(string id)
        {
            // The filter compares the "_id" field with the id string as given.
            DeleteResult deleteResult = db.BackupSchedules.DeleteOne(Builders<BackupSchedule>.Filter.Eq("_id", id));

            // Any count other than one, including zero when the id is not found, gives false.
            return deleteResult.DeletedCount == 1;
        }

        public bool UpdateSchedule(string id, BackupSchedule item, bool isFromCron)
        {
            log.Debug("Replacing by id");
            // LastModified is set to the current local time before the document is replaced.
            item.LastModified = DateTime.UtcNow.ToLocalTime();
            TimeSpan localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow.ToLocalTime());
            // The value written to the database is whatever calculateNextBackupDate returns.
            item.nextBackupDate = calculateNextBackupDate(item.frequency, item.startDate, item.nextBackupDate, localOffset, isFromCron);

            // Upsert inserts the item when no document has this id, but ModifiedCount is then 0,
            // so the method returns false. A replacement with identical content also reports 0.
            ReplaceOneResult replaceResult = db.BackupSchedules.ReplaceOne(b => b.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            // The offset is subtracted from the caller's copy after the write, so the in-memory
            // item differs from the stored one by the local offset.
            item.nextBackupDate = new DateTime(item.nextBackupDate.Year, item.nextBackupDate.Month, item.nextBackupDate.Day, item.nextBackupDate.Hour, item.nextBackupDate.Minute, 0).Subtract(localOffset);
            log.Debug("Complete");            
            log.Debug(replaceResult.ModifiedCount);

            return replaceResult.ModifiedCount == 1;
        }

        public static DateTime calculateNextBackupDate(string frequency, DateTime startDate, DateTime nextBackupDate, TimeSpan offset, bool isFromCron)
        {
            if (isFromCron)
            {
                // Calls from the cron path only drop seconds and add the offset, with no
                // rescheduling.
                nextBackupDate = new DateTime(nextBackupDate.Year, nextBackupDate.Month, nextBackupDate.Day, nextBackupDate.Hour, nextBackupDate.Minute, 0).Add(offset);
            }
            else
            {
                // The non-cron path compares everything with the current local time. The stored
                // next date is first shifted by the offset into lastNextBackup, and its hour and
                // minute become the time of day for any new date.
                DateTime now = DateTime.UtcNow.ToLocalTime();
                DateTime endOfToday = new DateTime(now.Year, now.Month, now.Day, 23, 59, 0);

                DateTime lastNextBackup = new DateTime(nextBackupDate.Year, nextBackupDate.Month, nextBackupDate.Day, nextBackupDate.Hour, nextBackupDate.Minute, 0).Add(offset);
                // 23:59 on the day of lastNextBackup. This equals endOfToday only when that day is
                // today.
                DateTime endOfNextBackupDay = new DateTime(lastNextBackup.Year, lastNextBackup.Month, lastNextBackup.Day, 23, 59, 0);
                DateTime todayAtBackupTime = new DateTime(now.Year, now.Month, now.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);

                // The backup counts as due when its shifted time is now or already past.
                bool nextBackupIsDue = System.DateTime.Compare(lastNextBackup, now) <= 0;
                bool startDateInFuture = System.DateTime.Compare(startDate, now) > 0;
                bool backupTimeLeftToday = System.DateTime.Compare(todayAtBackupTime, endOfToday) <= 0;
                bool nextBackupIsToday = System.DateTime.Compare(endOfNextBackupDay, endOfToday) == 0;

                if (FREQUENCY_DAILY.Equals(frequency))
                {
                    // When the backup is due, it is moved to the start date if that is still
                    // ahead, otherwise to today, at the same time of day. For example, with now at
                    // 14:00 and a past start date, a due backup at 09:30 yesterday becomes 09:30
                    // today.
                    if (nextBackupIsDue)
                    {
                        if (startDateInFuture)
                        {
                            nextBackupDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                        else
                        {
                            nextBackupDate = new DateTime(now.Year, now.Month, now.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                    }
                    else
                    {
                        // When the backup is not due, it is reset to today at its time of day,
                        // since todayAtBackupTime can be at most 23:59 today.
                        if (backupTimeLeftToday)
                        {
                            nextBackupDate = new DateTime(now.Year, now.Month, now.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                    }
                }
                else if (FREQUENCY_WEEKLY.Equals(frequency))
                {
                    if (nextBackupIsDue)
                    {
                        if (startDateInFuture)
                        {
                            nextBackupDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                        else
                        {
                            // Weeks are added to the start date until the result reaches now. The
                            // loop runs at least once, so the result is always after the start
                            // date. For example, with a start 10 days ago, +7 lands 3 days ago and
                            // +14 lands 4 days ahead, which is the day chosen.
                            bool nextDateIsGt = false;
                            DateTime newstartDate = startDate;
                            do
                            {
                                newstartDate = newstartDate.AddDays(7);
                                nextDateIsGt = System.DateTime.Compare(newstartDate, now) >= 0;
                            } while (!nextDateIsGt);

                            nextBackupDate = new DateTime(newstartDate.Year, newstartDate.Month, newstartDate.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                    }
                    else
                    {
                        // When the backup is not due, it is rewritten only if it falls on today's
                        // date. Otherwise the input value is returned as received.
                        if (nextBackupIsToday)
                        {
                            nextBackupDate = new DateTime(now.Year, now.Month, now.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                    }
                }
                else if (FREQUENCY_MONTHLY.Equals(frequency))
                {
                    if (nextBackupIsDue)
                    {
                        if (startDateInFuture)
                        {
                            nextBackupDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                        else
                        {
                            bool nextDateIsGt = false;
                            DateTime newstartDate = startDate;
                            do
                            {
                                // Each step adds a month to the previous result. AddMonths clamps
                                // to the month's last day, and the clamped day carries forward, so
                                // a start on the 31st of January goes to the 28th or 29th of
                                // February and then stays on that day.
                                newstartDate = newstartDate.AddMonths(1);
                                nextDateIsGt = System.DateTime.Compare(newstartDate, now) >= 0;
                            } while (!nextDateIsGt);

                            nextBackupDate = new DateTime(newstartDate.Year, newstartDate.Month, newstartDate.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                    }
                    else
                    {
                        // As in the weekly case, a backup that is not due changes only when it
                        // falls on today.
                        if (nextBackupIsToday)
                        {
                            nextBackupDate = new DateTime(now.Year, now.Month, now.Day, lastNextBackup.Hour, lastNextBackup.Minute, 0);
                        }
                    }
                }                         
                
            }

            // Frequencies other than the three keys, and branches that set nothing, return the
            // input nextBackupDate unchanged.
            return nextBackupDate;

        }

    }//end class
}
