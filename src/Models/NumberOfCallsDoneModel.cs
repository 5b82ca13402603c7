/*
 * Reads and writes per-operator call statistics in a MongoDB collection through one shared
 * context, and rolls them up into time buckets for reporting. Callers get the single instance from
 * GetInstance, and each query method then runs on its own. Each grouping method builds a $group
 * stage keyed on parts of the Day field and gets its filter from CreateMongoCondition. It then
 * turns each bucket into a NumberOfCallsByTime with a formatted Time label. Add inserts new
 * records, RemoveFirstDayLastThreeMonths deletes old ones, and FindTheLastestOneForThisOperator
 * returns the newest record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValraNix.API.Entities.Reporting;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using valranix.Entities.Reporting;

namespace ValraNix.API.Models
{
    public class NumberOfCallsDoneModel
    {
        /// <summary>
        /// The constructor is private, so GetInstance is the only way to get an object and every
        /// caller shares the one context made here.
        /// </summary>
        private NumberOfCallsDoneModel()
        {
            _context = new MongoContext();
        }

        public static NumberOfCallsDoneModel GetInstance()
        {
            // The instance is built lazily on the first call, and every later call returns that
            // same object.
            if (_instance == null)
            {
                _instance = new NumberOfCallsDoneModel();
            }
            return _instance;
        }

        public NumberOfCallsDone FindTheLastestOneForThisOperator(string operatorId)
        {
            // "all" matches every document, and any other value filters on OperatorId. Both
            // branches sort by Day descending so that First gives the most recent entry.
            try
            {
                return operatorId == "all" ? _context.NumberOfCallsDone.Find(doc => true).SortByDescending(dd => dd.Day).First() : _context.NumberOfCallsDone.Find(filter.Eq("OperatorId", operatorId)).SortByDescending(dd => dd.Day).First();
            }
            catch (Exception ex)
            {
                // First throws when nothing matches, so an operator with no records, or any other
                // failure, comes back as null rather than an exception.
                return null;
            }
        }

        public List<NumberOfCallsByTime> GetCallsGroupByOperatorAndDay(string operatorId, string groupId, DateTime start, DateTime end)
        {
            var match = new BsonDocument();

            // Buckets are keyed by the calendar year, month and day of Day, so all records from
            // one day are merged. AvgHold is a plain mean of the stored per-record averages, not
            // weighted by call count.
            var groupStage = new BsonDocument
            {
                {"_id", new BsonDocument
                        {
                            {"Year", new BsonDocument("$year", "$Day")},
                            {"Month", new BsonDocument("$month", "$Day")},
                            {"Day", new BsonDocument("$dayOfMonth", "$Day")}
                        }
                },
                { "CallsDone", new BsonDocument("$sum","$Calls")},
                { "Parked", new BsonDocument("$sum", "$Parked")},
                { "Hold", new BsonDocument("$sum", "$Hold")},
                { "Transferred", new BsonDocument("$sum", "$Transferred")},
                { "ConsultTransferred", new BsonDocument("$sum", "$Consult")},
                { "AvgHold", new BsonDocument("$avg", "$AvgHold")}
            };

            // The empty document created above is replaced here, so the filter always comes from
            // CreateMongoCondition.
            match = CreateMongoCondition(operatorId, groupId, start, end);

            var result = new List<NumberOfCallsByTime>();
            try
            {
                // No sort stage follows the $group, so the buckets, and the returned list, come in
                // no guaranteed order.
                var items = _context.NumberOfCallsDone.Aggregate().Match(match).Group(groupStage).ToList();
                foreach (var item in items)
                {
                    // The label has no zero padding: day 5 of month 3 becomes "5.3." followed by
                    // the year. AsInt32 and AsDouble throw if the server returns a different BSON
                    // type for a total.
                    result.Add(new NumberOfCallsByTime
                    {
                        Time = $"{item["_id"]["Day"]}.{item["_id"]["Month"]}.{item["_id"]["Year"]}",
                        AmountOfCalls = item["CallsDone"].AsInt32,
                        AmountOfParked = item["Parked"].AsInt32,
                        AmountOfHold = item["Hold"].AsInt32,
                        AmountOfTransferred = item["Transferred"].AsInt32,
                        AmountOfConsultTransferred = item["ConsultTransferred"].AsInt32,
                        AvgHold = item["AvgHold"].AsDouble
                    });
                }
            }
            catch (Exception e)
            {
                // A failure, including one partway through the loop, is only logged at Debug
                // level. The caller then gets whatever buckets were already added, possibly none.
                Logger.Debug(e);
            }
            return result;
        }

        /// <summary>
        /// Builds the $match document with an inclusive Day range from start to end. OperatorId
        /// takes precedence, and GroupId is applied only when operatorId is "-1". For example,
        /// operatorId "7" with groupId "3" filters on operator 7 and ignores the group, while both
        /// set to "-1" filters on the date range alone.
        /// </summary>
        private static BsonDocument CreateMongoCondition(string operatorId, string groupId, DateTime start, DateTime end)
        {
            var match = new BsonDocument();
            // "-1" is the "no operator" value here, unlike the "all" value used by
            // FindTheLastestOneForThisOperator.
            if (operatorId != "-1")
            {
                match = new BsonDocument
                {
                    {
                        "$and", new BsonArray
                        {
                            new BsonDocument
                            {
                                {"Day", new BsonDocument("$gte", start)}
                            },
                            new BsonDocument
                            {
                                {"Day", new BsonDocument("$lte", end)}
                            },
                            new BsonDocument
                            {
                                { "OperatorId", operatorId}
                            }
                        }
                    }
                };
            }
            else
            {
                // This branch is reached only without an operator, so the group narrows the range
                // to one GroupId.
                if (groupId != "-1")
                {
                    match = new BsonDocument
                    {
                        {
                            "$and", new BsonArray
                            {
                                new BsonDocument
                                {
                                   { "GroupId", groupId}
                                },
                                new BsonDocument
                                {
                                    {"Day", new BsonDocument("$gte", start)}
                                },
                                new BsonDocument
                                {
                                    {"Day", new BsonDocument("$lte", end)}
                                }
                            }
                        }
                    };
                }
                else
                {
                    // With neither an operator nor a group given, only the date bounds remain.
                    match = new BsonDocument
                    {
                        {
                            "$and", new BsonArray
                            {
                                new BsonDocument
                                {
                                    {"Day", new BsonDocument("$gte", start)}
                                },
                                new BsonDocument
                                {
                                    {"Day", new BsonDocument("$lte", end)}
                                }
                            }
                        }
                    };
                }
            }

            return match;

        }

        public List<NumberOfCallsByTime> GetCallsGroupByOperatorAndHour(string operatorId, string groupId, DateTime start, DateTime end)
        {
            var match = new BsonDocument();

            // This adds $hour to the day key, which gives one bucket per clock hour. MongoDB's
            // date operators work in UTC unless a timezone is given, so hours follow the stored
            // UTC time.
            var groupStage = new BsonDocument
            {
                {"_id", new BsonDocument
                        {
                            {"Year", new BsonDocument("$year", "$Day")},
                            {"Month", new BsonDocument("$month", "$Day")},
                            {"Day", new BsonDocument("$dayOfMonth", "$Day")},
                            {"Hour", new BsonDocument("$hour", "$Day")}

                        }
                },
                { "CallsDone", new BsonDocument("$sum","$Calls")},
                { "Parked", new BsonDocument("$sum", "$Parked")},
                { "Hold", new BsonDocument("$sum", "$Hold")},
                { "Transferred", new BsonDocument("$sum", "$Transferred")},
                { "ConsultTransferred", new BsonDocument("$sum", "$Consult")},
                { "AvgHold", new BsonDocument("$avg", "$AvgHold")}
            };

            match = CreateMongoCondition(operatorId, groupId, start, end);

            var result = new List<NumberOfCallsByTime>();
            try
            {
                var items = _context.NumberOfCallsDone.Aggregate().Match(match).Group(groupStage).ToList();
                foreach (var item in items)
                {
                    // Hour 9 of day 5, month 3 yields "5.3.<year>-9:00"; the hour is not padded.
                    result.Add(new NumberOfCallsByTime
                    {
                        Time = $"{item["_id"]["Day"]}.{item["_id"]["Month"]}.{item["_id"]["Year"]}-{item["_id"]["Hour"]}:00",
                        AmountOfCalls = item["CallsDone"].AsInt32,
                        AmountOfParked = item["Parked"].AsInt32,
                        AmountOfHold = item["Hold"].AsInt32,
                        AmountOfTransferred = item["Transferred"].AsInt32,
                        AmountOfConsultTransferred = item["ConsultTransferred"].AsInt32,
                        AvgHold = item["AvgHold"].AsDouble
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e);
            }
            return result;
        }

        public List<NumberOfCallsByTime> GetCallsGroupByOperatorAndWeek(string operatorId, string groupId, DateTime start, DateTime end)
        {
            var match = new BsonDocument();

            // MongoDB's $week counts weeks that start on Sunday, numbered 0 to 53, with days
            // before the first Sunday in week 0. Month is part of the key as well, so a week that
            // crosses a month boundary is split into two buckets.
            var groupStage = new BsonDocument
            {
                {"_id", new BsonDocument
                        {
                            {"Year", new BsonDocument("$year", "$Day")},
                            {"Month", new BsonDocument("$month", "$Day")},
                            {"Week", new BsonDocument("$week", "$Day")}

                        }
                },
                { "CallsDone", new BsonDocument("$sum","$Calls")},
                { "Parked", new BsonDocument("$sum", "$Parked")},
                { "Hold", new BsonDocument("$sum", "$Hold")},
                { "Transferred", new BsonDocument("$sum", "$Transferred")},
                { "ConsultTransferred", new BsonDocument("$sum", "$Consult")},
                { "AvgHold", new BsonDocument("$avg", "$AvgHold")}
            };

            match = CreateMongoCondition(operatorId, groupId, start, end);

            var result = new List<NumberOfCallsByTime>();
            try
            {
                var items = _context.NumberOfCallsDone.Aggregate().Match(match).Group(groupStage).ToList();
                foreach (var item in items)
                {
                    // The label reads week, month and year separated by " - ", for example "10 - 3
                    // - <year>".
                    result.Add(new NumberOfCallsByTime
                    {
                        Time = $"{item["_id"]["Week"]} - {item["_id"]["Month"]} - {item["_id"]["Year"]}",
                        AmountOfCalls = item["CallsDone"].AsInt32,
                        AmountOfParked = item["Parked"].AsInt32,
                        AmountOfHold = item["Hold"].AsInt32,
                        AmountOfTransferred = item["Transferred"].AsInt32,
                        AmountOfConsultTransferred = item["ConsultTransferred"].AsInt32,
                        AvgHold = item["AvgHold"].AsDouble
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e);
            }

            return result;
        }

        public List<NumberOfCallsByTime> GetCallsGroupByOperatorAndMonth(string operatorId, string groupId, DateTime start,
            DateTime end)
        {
            var match = new BsonDocument();

            // Keying only on year and month gives one bucket per calendar month across the
            // requested range.
            var groupStage = new BsonDocument
            {
                {"_id", new BsonDocument
                        {
                            {"Year", new BsonDocument("$year", "$Day")},
                            {"Month", new BsonDocument("$month", "$Day")}

                        }
                },
                { "CallsDone", new BsonDocument("$sum","$Calls")},
                { "Parked", new BsonDocument("$sum", "$Parked")},
                { "Hold", new BsonDocument("$sum", "$Hold")},
                { "Transferred", new BsonDocument("$sum", "$Transferred")},
                { "ConsultTransferred", new BsonDocument("$sum", "$Consult")},
                { "AvgHold", new BsonDocument("$avg", "$AvgHold")}
            };

            match = CreateMongoCondition(operatorId, groupId, start, end);

            var result = new List<NumberOfCallsByTime>();
            try
            {
                var items = _context.NumberOfCallsDone.Aggregate().Match(match).Group(groupStage).ToList();
                foreach (var item in items)
                {
                    // Month 3 yields "3.<year>" with no padding.
                    result.Add(new NumberOfCallsByTime
                    {
                        Time = $"{item["_id"]["Month"]}" + "." + $"{item["_id"]["Year"]}",
                        AmountOfCalls = item["CallsDone"].AsInt32,
                        AmountOfParked = item["Parked"].AsInt32,
                        AmountOfHold = item["Hold"].AsInt32,
                        AmountOfTransferred = item["Transferred"].AsInt32,
                        AmountOfConsultTransferred = item["ConsultTransferred"].AsInt32,
                        AvgHold = item["AvgHold"].AsDouble
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e);
            }

            return result;
        }

        public bool RemoveFirstDayLastThreeMonths()
        {
            // The cutoff is midnight of today's local date moved back one month, and the
            // comparison is inclusive. AddMonths clamps to the month's end, so on the 31st of
            // March the cutoff falls on the last day of February. Records that carry a time after
            // midnight on the cutoff day are kept.
            var result = _context.NumberOfCallsDone.DeleteMany(filter.Lte(dd => dd.Day, DateTime.Today.AddMonths(-1)));
            // Returns false when nothing was old enough to delete, not only when the call fails.
            return result.DeletedCount >= 1;
        }

        public NumberOfCallsDone Add(NumberOfCallsDone item)
        {
            // Any Id the caller set is overwritten with a freshly generated ObjectId string before
            // the insert.
            item.Id = ObjectId.GenerateNewId().ToString();
            _context.NumberOfCallsDone.InsertOne(item);
            // The same object passed in is returned, now carrying the generated Id.
            return item;
        }

        /// <summary>
        /// One logger for the class, resolved through reflection to this declaring type.
        /// </summary>
        private static readonly ILog Logger =
        LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This context is created once in the constructor and is used by every query and write in
        /// the class.
        /// </summary>
        private readonly IMongoContext _context;
        private static NumberOfCallsDoneModel _instance = null;
        /// <summary>
        /// This is a shared, stateless filter builder used by the typed Find and DeleteMany
        /// filters.
        /// </summary>
        private static FilterDefinitionBuilder<NumberOfCallsDone> filter = new FilterDefinitionBuilder<NumberOfCallsDone>();
    }
}
