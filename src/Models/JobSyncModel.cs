/*
 * Stores and queries backup schedules (JobSync documents) in MongoDB through one lazily created
 * shared instance, whose context is opened when it is constructed. Reads exclude schedules whose
 * creator role is SuperAdmin and sort by LastModified, while text search ORs regex matches over
 * several string fields. Writes shift the backup time by the local UTC offset before storing, then
 * shift the caller's object back, so each returned or updated item holds the local-form time while
 * the database holds the shifted one. calculateNextBackupDate picks the next run from the
 * frequency, start date and current local time, and UpdateJobSync calls it before each replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using ValraNix.API.Entities;
using ValraNix.API.Services;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class JobSyncModel
    {
        /// <summary>
        /// Logger that can be shared by all model's in ValraNix
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Database context created once in the private constructor and used by every query below.
        /// </summary>
        private IMongoContext _context;

        /// <summary>
        /// Singleton instance
        /// </summary>
        private static JobSyncModel _jobSyncModel = null;
        /// <summary>
        /// Frequency strings compared with ordinal equality in calculateNextBackupDate, so any
        /// other spelling or casing matches no branch.
        /// </summary>
        private static string FREQUENCY_DAILY = "daily";
        private static string FREQUENCY_WEEKLY = "weekly";
        private static string FREQUENCY_MONTHLY = "monthly";
        /// <summary>
        /// Shared filter builder reused by every query in this class.
        /// </summary>
        private static FilterDefinitionBuilder<JobSync> _filter = Builders<JobSync>.Filter;

        /// <summary>
        /// Static constructor
        /// </summary>
        static JobSyncModel()
        {
        }
        private JobSyncModel()
        {
            _context = new MongoContext();
        }


        /// <summary>
        /// Method to lazily instantiate JobSyncModel - singleton
        /// </summary>
        /// <returns></returns>
        public static JobSyncModel GetInstance()
        {
            // Creation is not locked, so two first calls made at the same moment could each build
            // an instance.
            if (_jobSyncModel == null)
            {
                _jobSyncModel = new JobSyncModel();
            }
            return _jobSyncModel;
        }

        /// <summary>
        /// Method to get the schedules present in JobSync
        /// </summary>
        /// <returns></returns>
        public List<JobSync> GetJobSyncList()
        {
            // Ne also keeps documents that have no creator role field; results are ordered oldest
            // LastModified first.
            var jobSyncList =
                _context.JobSync.Find(_filter.Ne(x => x.currentUserAccountCreatorRoleName, Authority.SuperAdmin.ToString())).SortBy(x => x.LastModified).ToList();
            return jobSyncList;
        }

        /// <summary>
        /// Method for get all jobSync
        /// </summary>
        /// <returns></returns>
        public IList<JobSync> GetAllJobSync()
        {
            // Builds the same query as GetJobSyncList and returns it as an IList.
            var jobSyncList = _context.JobSync.Find(_filter.Ne(x => x.currentUserAccountCreatorRoleName, Authority.SuperAdmin.ToString())).SortBy(x => x.LastModified).ToList();
            return jobSyncList;
        }

        /// <summary>
        /// Method to search schedules based on string query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<JobSync> Search(string query)
        {
            var jobSyncList = new List<JobSync>();
            // A query that parses as a date also matches every schedule modified at or after that
            // moment, besides the text matches.
            if (DateService.isDate(query))
            {
                DateTime date = DateService.string2DateTime(query);
                // The Regex is turned into a BsonRegularExpression, and its ".*query.*" pattern
                // text is then nested inside a further ".*…*." wrapper for each field.
                BsonRegularExpression bsonRegex = new Regex($".*{query}.*", RegexOptions.IgnoreCase);
                jobSyncList = _context.JobSync.Find(
                    _filter.Or(
                        // Because of LastModified is DateTime and cannot be converted to string
                        _filter.Gte(x => x.LastModified, date),
                        _filter.Regex(x => x.Id, new BsonRegularExpression($".*{bsonRegex}.*")),
                        _filter.Regex(x => x.@file, new BsonRegularExpression($".*{bsonRegex}.*")),
                        _filter.Regex(x => x.toUrl, new BsonRegularExpression($".*{bsonRegex}.*")),
                        _filter.Regex(x => x.frequency, new BsonRegularExpression($".*{bsonRegex}.*"))))
                    .SortBy(x => x.LastModified).ToList();
            }
            else
            {
                // This method improves capability for searh pattern using DateTime
                Regex regex = SearchService.TuneUpSearchString(ref query);
                // TuneUpSearchString may rewrite query through ref; only the Regex it returns is
                // used here, wrapped in ".*" on both sides for each of the four fields.
                var orFilter = _filter.Or(
                    _filter.Regex(x => x.Id, new BsonRegularExpression($".*{regex}.*")),
                    _filter.Regex(x => x.@file, new BsonRegularExpression($".*{regex}.*")),
                    _filter.Regex(x => x.toUrl, new BsonRegularExpression($".*{regex}.*")),
                    _filter.Regex(x => x.frequency, new BsonRegularExpression($".*{regex}.*")));
                jobSyncList = _context.JobSync.Find(orFilter).SortBy(x => x.LastModified).ToList();
            }

            return jobSyncList;
        }
        /// <summary>
        /// Method to get schedule by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JobSync GetJobSync(string id)
        {
            try
            {
                // Single throws both when no document matches and when more than one does, and the
                // catch turns either case into null.
                var jobSync = _context.JobSync.Find(_filter.Eq(x => x.Id, id)).Single();
                return jobSync;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Method to validate master for location
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ValidateJobSyncForLocation(string id)
        {
            bool found = false;
            JobSync jobSync = null;
            try
            {
                // First throws when nothing matches; the catch turns that into null, so the method
                // returns true only when at least one schedule has this account id.
                jobSync = _context.JobSync.Find(_filter.Eq(x => x.currentUserAccountId, id)).First();
            }
            catch
            {
                jobSync = null;
            }
            if (jobSync != null)
            {
                return true;
            }
            return found;
        }
        /// <summary>
        /// Method to add a JobSync
        /// </summary>
        /// <param name="jobSync"></param>
        /// <returns></returns>
        public JobSync AddJobSync(JobSync item)
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow); //will get the time difference in hours between saved time and UTC time
            // Keeps the day of startDate, takes hour and minute from nextBackupDate, drops seconds
            // and adds the offset. With offset +02:00, a start day D and a time of 08:30 are
            // stored as D 10:30.
            item.nextBackupDate = (new DateTime(item.startDate.Year, item.startDate.Month, item.startDate.Day, item.nextBackupDate.Hour, item.nextBackupDate.Minute, 0).Add(offset));

            // The id is generated here, so any Id already set on the item is replaced before
            // insert.
            item.Id = ObjectId.GenerateNewId().ToString();
            _context.JobSync.InsertOne(item);

			//Turn the UTC time back to local time
			item.nextBackupDate = (new DateTime(item.nextBackupDate.Year, item.nextBackupDate.Month, item.nextBackupDate.Day, item.nextBackupDate.Hour, item.nextBackupDate.Minute, 0).Subtract(offset));

            // The caller gets back the same object, now carrying the new Id and the unshifted
            // time, D 08:30 in the example above.
            return item;
        }
        /// <summary>
        /// Validate for schedule
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public bool ValidateJobSync(JobSync js)
        {
            bool exists = false;
            try
            {
                // True means another schedule already has the same frequency, file and exact
                // startDate; no match makes First throw, which returns false.
                JobSync jobSyncStored = _context.JobSync.Find
                (
                    _filter.And(
                        _filter.Eq(x => x.frequency, js.frequency),
                        _filter.Eq(x => x.@file, js.@file),
                       _filter.Eq(x => x.startDate, js.startDate))
                ).First();
                exists = true;
            }
            catch
            {
                return false;
            }
            return exists;
        }
        /// <summary>
        /// Validate for schedule
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public bool ValidateJobSyncForUpdate(JobSync js)
        {
            bool isDuplicate = false;
            try
            {

                //Update validation for existing name
                JobSync jobSyncStored = _context.JobSync.Find
                (
                    _filter.And(
                        _filter.Eq(x => x.frequency, js.frequency),
                        _filter.Eq(x => x.@file, js.@file),
                        _filter.Eq(x => x.startDate, js.startDate))
                ).First();

                // Only the first match is checked, and a match found while js.Id is null counts as
                // not a duplicate.
                if (jobSyncStored != null)
                {
                    if (js.Id != null && js.Id != jobSyncStored.Id)
                    {
                        isDuplicate = true;
                    }
                    else
                    {
                        isDuplicate = false;
                    }
                }


            }
            catch
            {
                return false;
            }
            return isDuplicate;
        }

        /// <summary>
        /// Method to validate schedule when update
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ValidateJobSyncName(string name)
        {
            try
            {
                // Returns true when a schedule with this name exists and false when First throws
                // because none does.
                var stored = _context.JobSync.Find(_filter.Eq(x => x.Name, name)).First();
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Method to remove JobSync 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool RemoveJobSync(string id)
        {
            DeleteResult deleteResult = _context.JobSync.DeleteOne(_filter.Eq(x => x.Id, id));
            // False when no document has this id.
            return deleteResult.DeletedCount == 1;
        }
        /// <summary>
        /// Method to update schedule
        /// </summary>
        /// <param name="id"></param>
        /// <param name="item"></param>
        /// <param name="isFromCron">Check whether backup from cron or manual backup</param>
        /// <returns></returns>
        public bool UpdateJobSync(string id, JobSync item, bool isFromCron)
        {
            TimeSpan offset = new TimeSpan();

            log.Debug("Updating job sync");

            //Update the last modified time
            item.LastModified = DateTime.UtcNow.ToLocalTime();

            // The offset is computed once and used both to shift the time before storing and to
            // shift it back afterwards, so both steps use the same value.
            offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow.ToLocalTime());
            item.nextBackupDate = calculateNextBackupDate(item.frequency, item.startDate, item.nextBackupDate, offset, isFromCron);

            // The upsert inserts the item when no document has this id; in that case MongoDB
            // reports ModifiedCount as 0, so the method returns false even though the item was
            // stored.
            ReplaceOneResult results = _context.JobSync
                .ReplaceOne(op => op.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });

            // Mutates the caller's item so it leaves with the local-form time while the stored
            // copy keeps the shifted one.
            item.nextBackupDate = (new DateTime(item.nextBackupDate.Year, item.nextBackupDate.Month, item.nextBackupDate.Day, item.nextBackupDate.Hour, item.nextBackupDate.Minute, 0).Subtract(offset));

            log.Debug("Job sync updated");
            log.Debug(results.ModifiedCount);
            return results.ModifiedCount == 1;
        }



        /// <summary>
        /// Returns the next run as a shifted time (offset added) in every branch that sets a new
        /// value. Where no branch applies, such as an unknown frequency or a weekly or monthly time
        /// still ahead on another day, the input nextBackupDate is returned unchanged and without
        /// the offset.
        /// </summary>
        public static DateTime calculateNextBackupDate(string frequency, DateTime startDate, DateTime nextBackupDate, TimeSpan offset, bool isFromCron)
        {
            DateTime startDateTmp = new DateTime();

            // Cron-triggered updates skip all frequency logic: the stored time only loses its
            // seconds and gains the offset.
            if (isFromCron)
            {
                startDateTmp = new DateTime(nextBackupDate.Year, nextBackupDate.Month, nextBackupDate.Day, nextBackupDate.Hour, nextBackupDate.Minute, 0);
                nextBackupDate = startDateTmp.Add(offset);

                return nextBackupDate;
            }

            DateTime current = DateTime.UtcNow;
            current = current.ToLocalTime();
            DateTime endOfToday = new DateTime(current.Year, current.Month, current.Day, 23, 59, 0);

            startDateTmp = new DateTime(nextBackupDate.Year, nextBackupDate.Month, nextBackupDate.Day, nextBackupDate.Hour, nextBackupDate.Minute, 0);
            //Add the offset with time
            DateTime time = startDateTmp.Add(offset);
            DateTime endOfBackupDay = new DateTime(time.Year, time.Month, time.Day, 23, 59, 0);
            DateTime timeToday = new DateTime(current.Year, current.Month, current.Day, time.Hour, time.Minute, 0);

            int time_compare = DateTime.Compare(time, current);
            // A time exactly equal to now counts as passed.
            bool isTimePassed = time_compare <= 0;

            // startDate is compared with its own time of day, so a start later today still counts
            // as in the future.
            int date_start_compare = DateTime.Compare(startDate, current);
            bool isStartDateInFuture = date_start_compare > 0;

            // timeToday has zero seconds and cannot pass 23:59:00, so this check holds whenever it
            // is reached.
            bool isTimeTodayValid = DateTime.Compare(timeToday, endOfToday) <= 0;
            // True when the shifted backup time falls on today's calendar date.
            bool isBackupDayToday = DateTime.Compare(endOfBackupDay, endOfToday) == 0;

            if (FREQUENCY_DAILY.Equals(frequency))
            {
                // Example: offset +02:00, stored 08:30 on a past day gives time 10:30 on that day,
                // which has passed; with a past start date the result is today at 10:30.
                if (isTimePassed)
                {
                    if (isStartDateInFuture)
                    {
                        nextBackupDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, time.Hour, time.Minute, 0);
                    }
                    else
                    {
                        // The result is today at the backup hour and minute, even when that moment
                        // is already earlier today.
                        nextBackupDate = new DateTime(current.Year, current.Month, current.Day, time.Hour, time.Minute, 0);
                    }
                }
                else if (isTimeTodayValid)
                {
                    // A time still ahead, even on a later day, is moved to today at the same hour
                    // and minute.
                    nextBackupDate = new DateTime(current.Year, current.Month, current.Day, time.Hour, time.Minute, 0);
                }
            }
            else if (FREQUENCY_WEEKLY.Equals(frequency))
            {
                if (isTimePassed)
                {
                    if (isStartDateInFuture)
                    {
                        nextBackupDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, time.Hour, time.Minute, 0);
                    }
                    else
                    {
                        bool validStartDate = false;
                        DateTime dataTemp = startDate;
                        // Steps from startDate a week at a time until reaching now or later. A
                        // start 10 days ago gives 3 days ago, then 4 days ahead, and that date is
                        // used.
                        while (!validStartDate)
                        {
                            dataTemp = dataTemp.AddDays(7d); //Add a week
                            int current_compare = DateTime.Compare(dataTemp, current);
                            validStartDate = current_compare >= 0;
                        }
                        nextBackupDate = new DateTime(dataTemp.Year, dataTemp.Month, dataTemp.Day, time.Hour, time.Minute, 0);
                    }
                }
                else if (isBackupDayToday)
                {
                    // A future time on today's date is kept for today; a future time on another
                    // day keeps the input value.
                    nextBackupDate = new DateTime(current.Year, current.Month, current.Day, time.Hour, time.Minute, 0);
                }
            }
            else if (FREQUENCY_MONTHLY.Equals(frequency))
            {
                if (isTimePassed)
                {
                    if (isStartDateInFuture)
                    {
                        nextBackupDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, time.Hour, time.Minute, 0);
                    }
                    else
                    {
                        bool validStartDate = false;
                        DateTime dataTemp = startDate;
                        while (!validStartDate)
                        {
                            // AddMonths clamps to the month's last day, so a start on the 31st
                            // moves to the 30th or 28th, and later steps continue from that
                            // clamped day.
                            dataTemp = dataTemp.AddMonths(1);
                            int current_compare = DateTime.Compare(dataTemp, current);
                            // Both the loop date and now include a time of day, so a step landing
                            // on today stops only if its time is not yet past.
                            validStartDate = current_compare >= 0;
                        }
                        nextBackupDate = new DateTime(dataTemp.Year, dataTemp.Month, dataTemp.Day, time.Hour, time.Minute, 0);
                    }
                }
                else if (isBackupDayToday)
                {
                    nextBackupDate = new DateTime(current.Year, current.Month, current.Day, time.Hour, time.Minute, 0);
                }
            }

            // Callers holding the result still need to subtract the offset to get the local-form
            // time, as UpdateJobSync does.
            return nextBackupDate;

        }
    }
}
