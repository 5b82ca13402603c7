/*
 * Stores and queries web console event records in a MongoDB collection reached through a single
 * shared instance of this class. Lookups build filters from the shared builder and read the
 * ConsoleEventWeb collection of the context. Single-record lookups return null when nothing
 * matches. Adding an event first checks the ConsoleEventModel call records and existing web
 * events, so most event kinds are stored once per call, operator and event name. Removal methods
 * delete by Id or by start-date cutoffs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using Microsoft.Extensions.Options;
using ValraNix.API.Entities;
using MongoDB.Bson;
using MongoDB.Driver;
using log4net;
using ValraNix.API.Services;

namespace ValraNix.API.Models
{
    public class ConsoleEventWebModel
    {
        IMongoContext _context;
        /// <summary>
        /// Holds the one instance; it is created lazily by GetInstance on the first call and then
        /// reused.
        /// </summary>
        private static ConsoleEventWebModel _instance = null;
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared builder that every query in this class uses to compose its filters.
        /// </summary>
        private static FilterDefinitionBuilder<ConsoleEventWeb> _filter = Builders<ConsoleEventWeb>.Filter;
        private ConsoleEventWebModel()
        {
            _context = new MongoContext();
        }

        public static ConsoleEventWebModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ConsoleEventWebModel();
            }
            
            return _instance;
        }


        public ConsoleEventWeb GetConsoleEventWeb(string id)
        {
            try
            {
                // First throws when no document matches, so the catch turns both "not found" and
                // any query failure into null.
                return _context.ConsoleEventWeb.Find(_filter.Eq(p => p.Id, id)).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list when nothing matches, and null only when the query throws.
        /// </summary>
        public List<ConsoleEventWeb> findAllByCallIdAndOperatorIdAndEventName(int callId,string op, string eventName)
        {
            try
            {
                return _context.ConsoleEventWeb.Find(_filter.And(_filter.Eq(p => p.CiscoCallId, callId), _filter.Eq(p => p.OperatorId, op),_filter.Eq(p => p.EventName, eventName))).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ConsoleEventWeb GetConsoleEventWebByCallId(int id)
        {
            try
            {
                return _context.ConsoleEventWeb.Find(_filter.Eq(p => p.CiscoCallId, id)).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ConsoleEventWeb GetConsoleEventWebByCiscoCallIdAndByOperatorId(int id, string operatorId,string eventName)
        {
            try
            {
                // Used by AddConsoleEventWeb to detect a duplicate of the same call, operator and
                // event name before inserting.
                return _context.ConsoleEventWeb.Find(_filter.And(_filter.Eq(p => p.CiscoCallId, id), _filter.Eq(p => p.OperatorId, operatorId), _filter.Eq(p => p.EventName, eventName))).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<ConsoleEventWeb> GetConsoleEventsWeb(string tenantId)
        {
            return _context.ConsoleEventWeb.Find(_filter.Eq(p => p.TenantId, tenantId)).ToList();
        }

        public List<ConsoleEventWeb> GetConsoleEventsWebByStartAndEndDate(DateTime start, DateTime end)
        {
            // Both bounds are inclusive and compare only the Start field.
            return _context.ConsoleEventWeb.Find(_filter.And(_filter.Gte(p => p.Start, start),_filter.Lte(p => p.Start, end))).ToList();
        }

        public List<ConsoleEventWeb> GetConsoleEventsWeb()
        {
            return _context.ConsoleEventWeb.Find(_ => true).ToList();
        }

        public List<ConsoleEventWeb> GetCallsBetweenByStatusAndCaller(string caller,CallStatus status, DateTime start,DateTime end)
        {
            var items = _context.ConsoleEventWeb.Find(_filter.And(_filter.Eq(p => p.Caller, caller),_filter.Eq(p => p.CallStatus, status),_filter.Gte(p=>p.Start,start), _filter.Lte(p => p.Start, end))).ToList();
            return items;
        }

        public List<ConsoleEventWeb> GetLoginUsers(string tenantId, string groupFilter, string operatorFilter, DateTime start, DateTime end)
        {
			var baseServiceWeb = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, end);

            // Combines the LOGIN event-name filter with the filter prepared by ReportServiceBase,
            // and returns results in ascending start order.
            return _context.ConsoleEventWeb.Find(_filter.And(_filter.Eq(p=> p.EventName, EventName.LOGIN.ToString()), baseServiceWeb.baseFilterWeb)).SortBy(p => p.Start).ToList();
        }

        public ConsoleEventWeb AddConsoleEventWeb(ConsoleEventWeb item,string tenantId)
        {
			ConsoleEvent call = null;

			// A fresh Id is assigned even when the item ends up not being inserted, so callers
			// always get back an item with an Id.
			item.Id = ObjectId.GenerateNewId().ToString();

            item.TenantId = tenantId;

			call = ConsoleEventModel.GetInstance().GetConsoleEventByCallId(item.CiscoCallId);

            // If ConsoleEventModel already has a record for this call id, non-login/logout events
            // are skipped and returned unsaved.
            if (call != null && item.EventName != EventName.LOGIN.ToString() && item.EventName != EventName.LOGOUT.ToString()) return item;

            // Other events are inserted only when no web event exists with the same call id,
            // operator and event name; LOGIN and LOGOUT events are always inserted.
            if (item.EventName != EventName.LOGIN.ToString()
                && item.EventName != EventName.LOGOUT.ToString())
            {
                var result = GetConsoleEventWebByCiscoCallIdAndByOperatorId(item.CiscoCallId, item.OperatorId,item.EventName);

                if (result == null)
                {
                    _context.ConsoleEventWeb.InsertOne(item);
                    _log.Debug("Agregando evento en vivo...");
                }
            }
            else
            {
                _context.ConsoleEventWeb.InsertOne(item);
                _log.Debug("Agregando evento en vivo...");
            }
            return item;
        }


        public bool RemoveConsoleEventWeb(string id)
        {
            DeleteResult actionResult
                = _context.ConsoleEventWeb.DeleteOne(_filter.Eq(p => p.Id, id));

            // True only when exactly one document was deleted; an unknown id gives false.
            return actionResult.DeletedCount == 1;
        }

        public bool RemoveConsoleEventWebSince(int since)
        {
            DeleteResult actionResult = null;
            // The cutoff is midnight today minus the given number of months; with since = 2,
            // events starting before that point two months back are removed.
            DateTime end = DateTime.Today.AddMonths(-1 * since);
            actionResult = _context.ConsoleEventWeb.DeleteMany(p=> p.Start < end);

            // False when nothing was old enough to delete, not only when the delete failed.
            return actionResult.DeletedCount >= 1;
        }

        public bool RemoveConsoleEventWebSinceDays(int since)
        {
            DeleteResult actionResult = null;
            // Same as the month variant, but counts back in days from midnight today.
            DateTime end = DateTime.Today.AddDays(-1 * since);
            actionResult = _context.ConsoleEventWeb.DeleteMany(p => p.Start < end);

            return actionResult.DeletedCount >= 1;
        }

        public ConsoleEventWeb UpdateConsoleEventWeb(string id, ConsoleEventWeb item)
        {
            // With upsert enabled, a missing id inserts the item instead of failing; the returned
            // item is the one passed in.
            _context.ConsoleEventWeb.ReplaceOne(n => n.Id.Equals(id), item,new UpdateOptions { IsUpsert = true });
            return item;
        }
    }
}
