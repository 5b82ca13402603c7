/*
 * Reads, writes and deletes ConsoleEvent documents through one shared instance from GetInstance,
 * which builds a MongoContext on first use. Lookups for a single event return null when nothing
 * matches, and list queries return an empty list. AddConsoleEvent is the write path: it assigns a
 * new id and the tenant, skips call events already linked to a web event or already stored under
 * the same call, operator, monitored number and name, and inserts BUTTON_PRESS, END, LOGIN and
 * LOGOUT events without those checks. The session methods pair LOGIN with LOGOUT events:
 * LogoutHangUsers writes LOGOUT events for today's unpaired logins through AddConsoleEvent, and
 * GetLoggedUsers counts unpaired logins.
 */
using ValraNix.API.Entities;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using System.Linq;
using ValraNix.API.Services;

namespace ValraNix.API.Models
{
    public class ConsoleEventModel
    {
        /// <summary>
        /// Created once in the private constructor; every query below goes through its ConsoleEvent
        /// collection.
        /// </summary>
        private IMongoContext _context;
        private static ConsoleEventModel _instance = null;
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        
        /// <summary>
        /// Shared typed filter builder used to compose the queries below.
        /// </summary>
        private static FilterDefinitionBuilder<ConsoleEvent> filter = Builders<ConsoleEvent>.Filter;

        private ConsoleEventModel()
        {
            _context = new MongoContext();            
        }

        private class ConsoleEventUnion{
            public string Ip { get; set; }
            public ConsoleEvent Response { get; set; }

        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards, so all
        /// callers share one context.
        /// </summary>
        public static ConsoleEventModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ConsoleEventModel();
            }
            return _instance;
        }

        public ConsoleEvent GetConsoleEvent(string id)
        {
            try
            {
                // First throws when nothing matches, and the catch turns that into null; any other
                // failure in the lookup also comes back as null.
                return _context.ConsoleEvent.Find(x => x.Id.Equals(id)).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ConsoleEvent GetConsoleEventByCallId(int id)
        {
            try
            {
                // One call usually has several events (one per name and operator), and no sort is
                // applied, so which of them comes back depends on the order the server returns.
                return _context.ConsoleEvent.Find(x => x.CallId.Equals(id)).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// All four values must match exactly; AddConsoleEvent uses this to see whether a call
        /// event is already stored, and treats null as "not stored".
        /// </summary>
        public ConsoleEvent GetConsoleEventByCallIdAndOperatorIdAndMonitoredLine(int id, String operatorId, String monitoredNumber, String eventName)
        {
            try
            {
                return _context.ConsoleEvent.Find(
                    filter.And(
                    filter.Eq(x => x.CallId, id),
                    filter.Eq(x => x.OperatorId, operatorId),
                    filter.Eq(x => x.MonitoredNumber, monitoredNumber),
                    filter.Eq(x => x.EventName, eventName))
                ).First();
            }
            catch (Exception)
            {
                return null;
            }
        }



        public List<ConsoleEvent> GetConsoleEvents(string tenantId)
        {
            // Returns an empty list, not null, for a tenant with no events.
            return _context.ConsoleEvent.Find(x => x.TenantId.Equals(tenantId)).ToList();
        }

        public List<ConsoleEvent> GetConsoleEvents()
        {
            return _context.ConsoleEvent.Find(x => true).ToList();
        }

        public List<ConsoleEvent> GetConsoleEventsByStartAndEndDate(DateTime start, DateTime end)
        {
            // Both bounds are inclusive on StartTime, so a start equal to end matches only events
            // starting at exactly that instant.
            return _context.ConsoleEvent.Find(
                filter.And(
                    filter.Gte(x => x.StartTime, start),
                    filter.Lte(x => x.StartTime, end))).ToList();

        }

        /// <summary>
        /// Unlike the other range queries, this one filters on EndTime, inclusive at both ends,
        /// with an exact caller number and status.
        /// </summary>
        public List<ConsoleEvent> GetCallsBetweenByStatusAndCaller(String caller, CallStatus status, DateTime start, DateTime end)
        {
            List<ConsoleEvent> llamadas = _context.ConsoleEvent.Find(
                filter.And(
                filter.Eq(x => x.CallerIdNumber, caller),
                filter.Eq(x => x.Status, status),
                filter.Gte(x => x.EndTime, start),
                filter.Lte(x => x.EndTime, end)
                )
            ).ToList();
            return llamadas;
        }

        public List<ConsoleEvent> GetLoginUsers(string tenantId, string groupFilter, string operatorFilter, DateTime start, DateTime end)
        {
            // The tenant, operator, group and range arguments go into ReportServiceBase, whose
            // baseFilter is ANDed with the LOGIN name below.
            ReportServiceBase filters = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, end);

            var login = _context.ConsoleEvent.Find(
                filter.And(
                    filter.Eq(x => x.EventName, EventName.LOGIN.ToString()),
                    filters.baseFilter))
                    .SortBy(x => x.StartTime).ToList();            

            return login;
        }
        /// <summary>
        /// Finds the earliest LOGOUT strictly after start for the same operator and IP. For
        /// example, with a login at 9:00 and logouts at 12:00 and 18:00, the ascending sort makes
        /// First return the 12:00 event; null if there is none.
        /// </summary>
        public ConsoleEvent GetLogoutUsers(string operatorId,DateTime start,string ip)
        {
            var logout = _context.ConsoleEvent.Find(
                filter.And(
                    filter.Eq(x => x.EventName, EventName.LOGOUT.ToString()),
                    filter.Gt(x => x.StartTime, start),
                    filter.Eq(x => x.OperatorId, operatorId),
                    filter.Eq(x => x.Ip, ip)))
                    .SortBy(x => x.StartTime).ToList();

            if (logout.Count > 0)
            {
                return logout.First();
            }else{
                return null; 
            }
        }
        public void LogoutHangUsers()
        {
            // Both queries keep only events with StartTime strictly after local midnight today, so
            // earlier sessions are never closed here.
            var login = _context.ConsoleEvent.Find(
                filter.And(
                    filter.Eq(x => x.EventName, EventName.LOGIN.ToString()),
                    filter.Gt(x => x.StartTime, DateTime.Today)))
                    .SortBy(x => x.StartTime).ToList();

            var logout = _context.ConsoleEvent.Find(
                filter.And(
                    filter.Eq(x => x.EventName, EventName.LOGOUT.ToString()),
                    filter.Gt(x => x.StartTime, DateTime.Today)))
                    .SortBy(x => x.StartTime).ToList();

            List<ConsoleEvent> result = new List<ConsoleEvent>();
            foreach (var l in login)
            {
                // A login counts as open when no logout with the same IP and operator starts
                // later. Each login is checked on its own, so one logout can close several: logins
                // at 9:00 and 10:00 with one logout at 11:00 leave nothing to close.
                ConsoleEvent logoutEvent = logout.Find(c => c.Ip == l.Ip && c.OperatorId == l.OperatorId && c.StartTime > l.StartTime);
                if (logoutEvent == null) {
                    result.Add(l);
                }
            }

            foreach (var r in result)
            {
                // The synthetic logout copies identity fields and Type, and is stamped with the
                // local current time. Its call fields stay at their defaults.
                var item = new ConsoleEvent()
                {
                    origin = r.origin,
                    OperatorId = r.OperatorId,
                    TenantId = r.TenantId,
                    Ip = r.Ip,
                    EventName = EventName.LOGOUT.ToString(),
                    Message = "Cierre automatico por sesion aun abierta",
                    Type = r.Type,
                    StartTime = DateTime.Now
                };

                // Writes every field joined by " - "; for these synthetic events the call fields
                // log as empty or default.
                logger.Info(item.TenantId + " - " + item.OperatorId.ToString() + " - "
                                                                                                     + item.StartTime.ToString("yyyy-MM-dd hh:mm:ss.sss") + " - "
                                                                                                     + item.Interface + " - "
                                                                                                     + item.Origin + " - "
                                                                                                     + item.Type + " - " + item.EventName + " - "
                                                                                                     + item.Message + " - " + item.CallId + " - "
                                                                                                     + item.CallerIdNumber + " - " + item.CallerIdName + " - "
                                                                                                     + item.MonitoredNumber + " - " + item.Direction + " - "
                                                                                                     + item.Origin + " - " + item.Party + " - "
                                                                                                     + item.OtherParty + " - " + item.StartTime.ToString("yyyy-MM-dd hh:mm:ss.sss") + " - "
                                                                                                     + item.EndTime.ToString("yyyy-MM-dd hh:mm:ss.sss") + " - " + item.Status + " - " + item.ReasonCode + " - "
                                                                                                     + item.ExtTransferOutgoing.ToString() + " - " + item.ExtTransferIncoming.ToString() + " - " + item.ExtForwardOutgoing.ToString() + " - "
                                                                                                     + item.ExtTransferOutgoingDNIS.ToString() + " - " + item.ExtConference.ToString() + " - " + item.ExtHold.ToString() + " - " + item.ExtPark.ToString() + " - "
                                                                                                     + item.DestTransfered.ToString() + " - " + item.DestAnomaly.ToString() + " - " + item.NetworkId + " - "
                                                                                                     + item.Ip + " - " + item.NodeId);

                // Because the name is LOGOUT, AddConsoleEvent inserts it with a new Id and skips
                // the web-link and duplicate checks.
                AddConsoleEvent(item, item.TenantId);         
            }                        
        }

        public int GetLoggedUsers(string tenantId)
        {
            FilterDefinitionBuilder<ConsoleEvent> filtro;
            FilterDefinition<ConsoleEvent> loginFilter;
            filtro = Builders<ConsoleEvent>.Filter;
            // Matching on a string-typed TenantId covers every tenant, which is what "all" keeps;
            // any other value replaces this with an equality match.
            loginFilter = filtro.Type("TenantId", BsonType.String);
            if (!tenantId.Equals("all"))
            {
                loginFilter = filtro.Eq("TenantId", tenantId);
            }
            

            // Gets today's LOGIN and LOGOUT events, from local midnight to the next midnight
            // inclusive, in ascending StartTime order for the pairing loop.
            var login = _context.ConsoleEvent.Find(
                filter.And(
                    filter.Or(filter.Eq("EventName", EventName.LOGIN.ToString()), filter.Eq("EventName", EventName.LOGOUT.ToString())),
                    filter.Gte("StartTime", DateTime.Today),
                    filter.Lte("StartTime", DateTime.Today.AddDays(1)),
                    loginFilter
                    ))
                    .SortBy(x => x.StartTime)
                    .ToList();

            List<ConsoleEvent> loginList = login.FindAll(x => x.EventName == EventName.LOGIN.ToString());
            List<ConsoleEvent> logoutList = login.FindAll(x => x.EventName == EventName.LOGOUT.ToString());
            int loggedUsers = 0;

            // Logins are taken in time order, and each removes the first logout with the same IP
            // so that logout cannot pair again; operator and time are not compared. Example:
            // logins A and B on ip1 and C on ip2, with one ip1 logout, give 2 (B and C).
            while (loginList.Count != 0)
            {
                ConsoleEvent e = null;
                ConsoleEvent actualUser = loginList.First();
                e = logoutList.Find(c => c.Ip == actualUser.Ip);
                if (e == null)
                {
                    loggedUsers++;
                }
                else
                {
                    logoutList.Remove(e);
                }
                // Rebuilds the list without its first element; the loop ends once every login has
                // been consumed.
                loginList = new List<ConsoleEvent>(loginList.Skip(1));

            }

            return loggedUsers;              
        }

        public ConsoleEvent AddConsoleEvent(ConsoleEvent item, string tenantId)
        {
            ConsoleEventWeb linkToInsert = null;
            // Any Id on the incoming item is overwritten, and the tenantId argument replaces the
            // item's own TenantId.
            item.Id = ObjectId.GenerateNewId().ToString();
            item.TenantId = tenantId;
            logger.Debug("Console Event: " + item.CallId + " Fin de llamada: " + item.EventName);

            // When a web event exists for this call id and the event is not BUTTON_PRESS, END,
            // LOGIN or LOGOUT, the item is returned with its new Id but is not stored.
            linkToInsert = ConsoleEventWebModel.GetInstance().GetConsoleEventWebByCallId(item.CallId);
            if (linkToInsert != null &&
                item.EventName != EventName.BUTTON_PRESS.ToString() &&
                item.EventName != EventName.END.ToString() && item.EventName != EventName.LOGIN.ToString() && item.EventName != EventName.LOGOUT.ToString())
            {
                return item;
            }

            if (item.EventName != EventName.BUTTON_PRESS.ToString() &&
                item.EventName != EventName.END.ToString() && item.EventName != EventName.LOGIN.ToString() && item.EventName != EventName.LOGOUT.ToString())
            {
                // Other call events are inserted only if no stored event has the same call id,
                // operator, monitored number and name, so a repeated event is dropped.
                ConsoleEvent tmp = GetConsoleEventByCallIdAndOperatorIdAndMonitoredLine(item.CallId, item.OperatorId, item.MonitoredNumber, item.EventName);
                if (tmp == null)
                {
                    _context.ConsoleEvent.InsertOne(item);
                    logger.Debug("Insertando en DB...");
                }
            }
            else
            {
                // BUTTON_PRESS, END, LOGIN and LOGOUT are always inserted, so duplicates of these
                // can build up.
                _context.ConsoleEvent.InsertOne(item);
                logger.Debug("Insertando en DB...");
            }

            return item;
        }
        
        public bool RemoveConsoleEvent(string id)
        {
            DeleteResult actionResult = _context.ConsoleEvent.DeleteOne(filter.Eq("Id", id));
            // True only when exactly one document was deleted.
            return actionResult.DeletedCount == 1;
        }

        public bool RemoveConsoleEventSince(int since)
        {
            // The cutoff is today's midnight minus since months, inclusive; since = 3 deletes
            // every event starting on or before midnight three months back. True if anything was
            // deleted.
            DeleteResult actionResult = _context.ConsoleEvent.DeleteMany(filter.Lte(x => x.StartTime, DateTime.Today.AddMonths(-1 * since)));
            return actionResult.DeletedCount >= 1;
        }

        public bool RemoveConsoleEventSinceDays(int since)
        {
            // Same as the month version but counted in days; since = 0 deletes everything up to
            // today's midnight.
            DeleteResult actionResult = _context.ConsoleEvent.DeleteMany(filter.Lte(x => x.StartTime, DateTime.Today.AddDays(-1 * since)));
            return actionResult.DeletedCount >= 1;
        }

        public ConsoleEvent UpdateConsoleEvent(string id, ConsoleEvent item)
        {
            item.Id = id;

            // IsUpsert inserts the item when no document has this id. Setting item.Id first keeps
            // the stored document under the requested id, and the item is returned whatever the
            // result.
            ReplaceOneResult actionResult = _context.ConsoleEvent.ReplaceOne(
                 filter: g => g.Id.Equals(id),
                 replacement: item,
                 options: new UpdateOptions { IsUpsert = true });
            return item;
        }
    }
}
