/*
 * Loads MongoDB console call events for a reporting window as soon as an instance is built, then
 * exposes them through public fields that callers read afterwards. The five-argument constructor
 * runs two query passes, one over ConsoleEvent and one over ConsoleEventWeb. Each pass builds a
 * tenant, operator-or-group and start-time filter, then runs one query per status group to fill
 * the lists. The four-argument constructor skips both passes and fills only emergencyWeb, using
 * the operators of one group. Whichever constructor is used decides which fields hold data and
 * which keep their default null.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace ValraNix.API.Services
{
    public class ReportServiceBase
    {
        /// <summary>
        /// Created anew in each constructor, and every query in this class runs through it.
        /// </summary>
        MongoContext _context;
        public IOptions<Settings> settings;


        /// <summary>
        /// Kept after construction: baseFilter is tenantQuery AND operatorQuery AND the StartTime
        /// range, and each status list adds one Status condition to it.
        /// </summary>
        public FilterDefinition<ConsoleEvent> tenantQuery;
        public FilterDefinition<ConsoleEvent> operatorQuery;
        public FilterDefinition<ConsoleEvent> baseFilter;
        /// <summary>
        /// Each of these lists is sorted by StartTime descending, then CallId ascending, whereas
        /// the Web lists below are returned unsorted.
        /// </summary>
        public List<ConsoleEvent> initialized;
        public List<ConsoleEvent> established;
        public List<ConsoleEvent> answered;
        public List<ConsoleEvent> ringing;
        public List<ConsoleEvent> ended;

        public FilterDefinition<ConsoleEventWeb> tenantQueryWeb;
        public FilterDefinition<ConsoleEventWeb> operatorQueryWeb;
        public FilterDefinition<ConsoleEventWeb> baseFilterWeb;
        public List<ConsoleEventWeb> initializedWeb;
        public List<ConsoleEventWeb> establishedWeb;
        public List<ConsoleEventWeb> answeredWeb;
        public List<ConsoleEventWeb> ringingWeb;
        public List<ConsoleEventWeb> endedWeb;
        public List<ConsoleEventWeb> emergencyWeb;

        /// <summary>
        /// In tenantId, operatorFilter and groupFilter the value "-1" means "do not filter on
        /// this".
        /// </summary>
        public string tenantId;
        public string operatorFilter;
        public string groupFilter;
        public DateTime start;
        public DateTime endTime;

        /// <summary>
        /// Runs ten Find calls synchronously, five per pass. tenantId, operatorFilter and
        /// groupFilter must be non-null, because each is compared with Equals.
        /// </summary>
        public ReportServiceBase(string tenantId, string operatorFilter, string groupFilter, DateTime start, DateTime endTime)
        {
            _context = new MongoContext();
            this.tenantId = tenantId;
            this.operatorFilter = operatorFilter;
            this.groupFilter = groupFilter;
            this.start = start;
            this.endTime = endTime;
            initAll(tenantId, operatorFilter, groupFilter, start, endTime);
            initAllWeb(tenantId, operatorFilter, groupFilter, start, endTime);
        }


        /// <summary>
        /// Sets only groupFilter, start and endTime, so tenantId, operatorFilter and every status
        /// list stay null, and only emergencyWeb is populated.
        /// </summary>
        public ReportServiceBase(bool isEmergencyEvents, string groupFilter, DateTime start, DateTime endTime)
        {
            _context = new MongoContext();
            this.groupFilter = groupFilter;
            this.start = start;
            this.endTime = endTime;
            initForEmergency(groupFilter, start, endTime);
        }


        private void initAll(string _tenantId, string _operatorFilter, string _groupFilter, DateTime _start, DateTime _endTime)
        {
            // tenant
            tenantQuery = Builders<ConsoleEvent>.Filter.Type(x => x.TenantId, BsonType.String); // no filter 
            // "-1" keeps the Type(String) filter, which matches any document whose TenantId is
            // stored as a string, so documents lacking a string TenantId are excluded even when
            // there is no tenant filter.
            if (!_tenantId.Equals("-1"))
            {
                tenantQuery = Builders<ConsoleEvent>.Filter.Eq(x => x.TenantId, _tenantId);
            }

            // Filter operator
            operatorQuery = Builders<ConsoleEvent>.Filter.Eq(x => x.OperatorId, _operatorFilter);

            // group filter
            if (!_groupFilter.Equals("-1"))
            {
                // get list users from group
                var oppsInThisGroup = GroupModel.GetInstance().GetOperatorsInGroupId(_groupFilter);
                // A group overrides the operator: when groupFilter is not "-1", the exact
                // OperatorId match built above is replaced by an $in over the group's operator
                // Ids. An empty group yields an empty array, which matches nothing.
                BsonArray opps = new BsonArray();
                foreach (var oppInThisGroup in oppsInThisGroup)
                {
                    opps.Add(oppInThisGroup.Id);
                }
                // The string field name with BsonValue lets the untyped BsonArray be passed as the
                // $in values.
                operatorQuery = Builders<ConsoleEvent>.Filter.In<BsonValue>("OperatorId", opps);
            }   
            else
            {
                // The operator filter only widens to "any string OperatorId" when both group and
                // operator are "-1"; with group "-1" and operator "abc", the exact match on "abc"
                // stays.
                if (_operatorFilter.Equals("-1"))
                {
                    // no filter operator. get all
                    operatorQuery = Builders<ConsoleEvent>.Filter.Type(x => x.OperatorId, BsonType.String);
                } 
            }


            // filter date
            baseFilter = tenantQuery & operatorQuery
            & Builders<ConsoleEvent>.Filter.Gte(x => x.StartTime, _start)
            & Builders<ConsoleEvent>.Filter.Lt(x => x.StartTime, _endTime);

            // INITIALIZED: Get list initialized
            FilterDefinition<ConsoleEvent> filterInitialized;
            // baseFilter covers StartTime from start inclusive to endTime exclusive, so adjacent
            // windows (midnight to midnight) never count the same event twice.
            filterInitialized = baseFilter & Builders<ConsoleEvent>.Filter.Eq(x => x.Status, Constants.CALL_STATUS_INCOMING_CALL_INIT);
            // initialized order by date 
            initialized = _context.ConsoleEvent.Find(filterInitialized).SortByDescending(x => x.StartTime).ThenBy(x => x.CallId).ToList();


            // ESTABLISHED: Get list established
            FilterDefinition<ConsoleEvent> filterEstablished;
            filterEstablished = baseFilter & Builders<ConsoleEvent>.Filter.Eq(x => x.Status, Constants.CALL_BY_OPERATOR);
            // established order by date 
            established = _context.ConsoleEvent.Find(filterEstablished).SortByDescending(x => x.StartTime).ThenBy(x => x.CallId).ToList();


            // ANSWERED: Get list answered
            FilterDefinition<ConsoleEvent> filterAnswered;
            filterAnswered = baseFilter & Builders<ConsoleEvent>.Filter.Eq(x => x.Status, Constants.CALL_STATUS_INCOMING_CALL_ANSWERED_FROM_OTHER);
            // answered order by date 
            answered = _context.ConsoleEvent.Find(filterAnswered).SortByDescending(x => x.StartTime).ThenBy(x => x.CallId).ToList();


            // RINGING: Get list ringing
            FilterDefinition<ConsoleEvent> filterRinging;
            // Both ring sources go into one list, and the parentheses make the OR apply inside
            // baseFilter rather than beside it.
            filterRinging = baseFilter
                & (
                    Builders<ConsoleEvent>.Filter.Eq(x => x.Status, Constants.CALL_STATUS_INCOMING_CALL_RING_FROM_OTHER)
                    | Builders<ConsoleEvent>.Filter.Eq(x => x.Status, Constants.CALL_STATUS_INCOMING_CALL_RING_FROM_CLIENT)
                  );
            //ringing order by date 
            ringing = _context.ConsoleEvent.Find(filterRinging).SortByDescending(x => x.StartTime).ThenBy(x => x.CallId).ToList();


            // ENDED: Get list end
            FilterDefinition<ConsoleEvent> filterEnded;
            filterEnded = baseFilter & Builders<ConsoleEvent>.Filter.Eq(x => x.Status, Constants.CALL_STATUS_INCOMING_CALL_CLOSED);
            //ended order by date
            ended = _context.ConsoleEvent.Find(filterEnded).SortByDescending(x => x.StartTime).ThenBy(x => x.CallId).ToList();
        }


        /// <summary>
        /// Mirrors initAll for ConsoleEventWeb but addresses TenantId, OperatorId and Status by
        /// string field name, and does not sort the results.
        /// </summary>
        private void initAllWeb(string _tenantId, string _operatorFilter, string _groupFilter, DateTime _start, DateTime _endTime)
        {
            // tenant
            tenantQueryWeb = Builders<ConsoleEventWeb>.Filter.Type("TenantId", BsonType.String); // no filter 
            // Same "-1" meaning as in initAll; the Type(String) fallback again drops documents
            // whose TenantId is not a string.
            if (!_tenantId.Equals("-1"))
            {
                tenantQueryWeb = Builders<ConsoleEventWeb>.Filter.Eq("TenantId", _tenantId);
            }

            // Filter operator
            operatorQueryWeb = Builders<ConsoleEventWeb>.Filter.Eq("OperatorId", _operatorFilter);

            // group filter
            if (!_groupFilter.Equals("-1"))
            {
                // get list users from group
                var oppsInThisGroup = GroupModel.GetInstance().GetOperatorsInGroupId(_groupFilter);
                // As in initAll, a group overrides any operatorFilter value, and an empty group
                // produces an $in that matches nothing.
                BsonArray opps = new BsonArray();
                foreach (var oppInThisGroup in oppsInThisGroup)
                {
                    opps.Add(oppInThisGroup.Id);
                }
                operatorQueryWeb = Builders<ConsoleEventWeb>.Filter.In<BsonValue>("OperatorId", opps);
            }
            else
            {
                // Reached only without a group; a specific operator keeps the Eq filter set above.
                if (_operatorFilter.Equals("-1"))
                {
                    // no filter operator. get all
                    operatorQueryWeb = Builders<ConsoleEventWeb>.Filter.Type("OperatorId", BsonType.String);
                }
            }


            // filter date
            baseFilterWeb = tenantQueryWeb & operatorQueryWeb
            & Builders<ConsoleEventWeb>.Filter.Gte(x => x.StartTime, _start)
            & Builders<ConsoleEventWeb>.Filter.Lt(x => x.StartTime, _endTime);

            // INITIALIZED: Get list initialized
            FilterDefinition<ConsoleEventWeb> filterInitialized;
            filterInitialized = baseFilterWeb & Builders<ConsoleEventWeb>.Filter.Eq("Status", Constants.CALL_STATUS_INCOMING_CALL_INIT);
            // No sort is applied, so list order is whatever the server returns.
            initializedWeb = _context.ConsoleEventWeb.Find(filterInitialized).ToList();


            // ESTABLISHED: Get list established
            FilterDefinition<ConsoleEventWeb> filterEstablished;
            filterEstablished = baseFilterWeb & Builders<ConsoleEventWeb>.Filter.Eq("Status", Constants.CALL_BY_OPERATOR);
            establishedWeb = _context.ConsoleEventWeb.Find(filterEstablished).ToList();


            // ANSWERED: Get list answered
            FilterDefinition<ConsoleEventWeb> filterAnswered;
            filterAnswered = baseFilterWeb & Builders<ConsoleEventWeb>.Filter.Eq("Status", Constants.CALL_STATUS_INCOMING_CALL_ANSWERED_FROM_OTHER);
            answeredWeb = _context.ConsoleEventWeb.Find(filterAnswered).ToList();


            // RINGING: Get list ringing
            FilterDefinition<ConsoleEventWeb> filterRinging;
            filterRinging = baseFilterWeb
                & (
                    Builders<ConsoleEventWeb>.Filter.Eq("Status", Constants.CALL_STATUS_INCOMING_CALL_RING_FROM_OTHER)
                    | Builders<ConsoleEventWeb>.Filter.Eq("Status", Constants.CALL_STATUS_INCOMING_CALL_RING_FROM_CLIENT)
                  );
            // One list holds both ring statuses, as in the ConsoleEvent pass.
            ringingWeb = _context.ConsoleEventWeb.Find(filterRinging).ToList();


            // ENDED: Get list end
            FilterDefinition<ConsoleEventWeb> filterEnded;
            filterEnded = baseFilterWeb & Builders<ConsoleEventWeb>.Filter.Eq("Status", Constants.CALL_STATUS_INCOMING_CALL_CLOSED);
            endedWeb = _context.ConsoleEventWeb.Find(filterEnded).ToList();
        }


        /// <summary>
        /// Applies no tenant filter and no "-1" check, so groupFilter is always looked up as a
        /// group id.
        /// </summary>
        private void initForEmergency(string _groupFilter, DateTime _start, DateTime _endTime)
        {
            // Projects the group's operators to their Id values so they can be used as $in values.
            BsonArray oppsInThisGroup = new BsonArray(GroupModel.GetInstance().GetOperatorsInGroupId(_groupFilter).Select(o => o.Id));
            FilterDefinition<ConsoleEventWeb> tenantQuery = Builders<ConsoleEventWeb>.Filter.In<BsonValue>("OperatorId", oppsInThisGroup);

            FilterDefinition<ConsoleEventWeb> baseFilterEmergency;
            baseFilterEmergency = tenantQuery
            & Builders<ConsoleEventWeb>.Filter.Gte(x => x.StartTime, _start)
            & Builders<ConsoleEventWeb>.Filter.Lt(x => x.StartTime, _endTime);

            // Get all emergency call
            var filterEmergency = baseFilterEmergency & Builders<ConsoleEventWeb>.Filter.Eq(x => x.EC, Constants.EC_EMERGENGY_CALL);
            // Keeps events whose EC equals the emergency constant, limited to the group's
            // operators and the [start, endTime) window, unsorted.
            emergencyWeb = _context.ConsoleEventWeb.Find(filterEmergency).ToList();
        }
    }
}
