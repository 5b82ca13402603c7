/*
 * Builds call reports for a tenant by reading console call events from MongoDB, both desktop
 * events (ConsoleEvent) and web events (ConsoleEventWeb), and shaping them into report entities.
 * Most report methods first construct a ReportServiceBase for the tenant, operator filter, group
 * filter and time window. They take its pre-split event lists and base filters, and run extra
 * queries for event names it does not supply. They then hand everything to one processor for
 * desktop events and another for web events. The two passes usually share one result object and a
 * list of processed call IDs, so the order in which the passes run matters. Some results are then
 * sorted, or merged with web figures through ReportWebService, before they are returned.
 */
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Procesors.Report;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using valranix.Entities.Reporting;
using MongoDB.Driver.Linq;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Keeps only the Mongo context and a logger in fields; each public method builds its own
    /// ReportServiceBase, so filters and event lists are rebuilt on every call.
    /// </summary>
    public class ReportService
    {
        /// <summary>
        /// Created once in the constructor and used for every query this class sends directly to
        /// the ConsoleEvent and ConsoleEventWeb collections.
        /// </summary>
        MongoContext mongoContext;
        /// <summary>
        /// Static logger named after the declaring type, shared by all instances.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ReportService()
        {
            mongoContext = new MongoContext();
        }

        /// <summary>
        /// Get the amount of calls 
        /// </summary>
        public int AmountOfCallsToday(string tenantId, string eventName, DateTime start, DateTime end)
        {
            List<ConsoleEvent> result = null;

            // Matches ConsoleEvent documents by tenant and event name whose StartTime lies in the
            // half-open window from start up to but not including end, so an event stamped exactly
            // at end is left out; the window is whatever the caller passes, not necessarily today.
            if (mongoContext.ConsoleEvent.Find(c => c.TenantId.Equals(tenantId) && c.StartTime >= start && c.StartTime < end && c.EventName == eventName).ToList() != null)
            {

                result = mongoContext.ConsoleEvent.Find(c => c.TenantId.Equals(tenantId) && c.StartTime >= start && c.StartTime < end
                 && c.EventName == eventName).ToList();

            }
            // All matching documents are loaded into memory and only their number is returned; no
            // match gives 0.
            return result.Count;
        }

        public List<NumberOfCallsByTime> GetCallTrendsByType(CallType type, string tenantId,
            ReportHelper.Granularity granularity, DateTime start, DateTime end, string operatorFilter, string groupFilter)
        {
            // Runs the full GetCallTrends computation and returns only its per-period list, so the
            // call and hold averages are dropped.
            ReportCallSummary callTrendsSummary = GetCallTrends(tenantId, granularity, start, end, operatorFilter, groupFilter);
            return callTrendsSummary.ReportCallTrendses;
        }

        public ReportCallSummary GetCallTrends(string tenantId, ReportHelper.Granularity granularity, DateTime start,
           DateTime endTime, string operatorFilter, string groupFilter)
        {
            // The base service loads the filtered desktop and web event lists and the base filters
            // for tenant, operator, group and window; the steps below build on it.
            ReportServiceBase service = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);
            ReportWebService webService = new ReportWebService();

            // Web call counts per granularity period, computed with the same base service so both
            // sources use the same filters; whether this list is empty later decides if averages
            // are computed.
            List<CallTypeInGranularity> webNumbers = webService.GetNumberOfCalls(tenantId, granularity, start, endTime, operatorFilter, groupFilter, service);

            var counter = 0;

            // Only whether this list is empty and its first event are used here, to decide if the
            // desktop pass runs and which period label it starts from.
            List<ConsoleEvent> results = service.initialized;
            // Each filter narrows the shared base filter to one event name by ANDing an EventName
            // equality with the CallType enum name as a string.
            var baseFilter = service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
              CallType.EvtCallActive.ToString());
            var connEstablishedFilter = service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtConnEstablished.ToString());
            var connTalkingFilter = service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtConnTalking.ToString());
            var lineRingingFilter = service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtLineRinging.ToString());
            var callEndedFilter = service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtCallEnded.ToString());


            var initialized = mongoContext.ConsoleEvent.Find(baseFilter).ToList();
            var established = mongoContext.ConsoleEvent.Find(connEstablishedFilter).ToList();

            var answered = mongoContext.ConsoleEvent.Find(connTalkingFilter).ToList();

            var ringing = mongoContext.ConsoleEvent.Find(lineRingingFilter).ToList();
            var ended = mongoContext.ConsoleEvent.Find(callEndedFilter).ToList();

            // Transfer results, terminal-connection selection changes and held events are queried
            // here because they are passed to the trend processor below.
            var transferResult = mongoContext.ConsoleEvent.Find(service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtTransferResult.ToString())).ToList();
            var termConnSelectChanged = mongoContext.ConsoleEvent.Find(service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtTermConnSelectChanged.ToString())).ToList();
            var held = mongoContext.ConsoleEvent.Find(service.baseFilter & Builders<ConsoleEvent>.Filter.Eq(entry => entry.EventName,
                CallType.EvtCallHeld.ToString())).ToList();

            // Collects the desktop NumberOfCallsByTime elements; it is replaced by the merged
            // web-and-desktop list when web counts exist.
            List<NumberOfCallsByTime> combinedDesktop = new List<NumberOfCallsByTime>();

            NumberOfCallsByTime resultTemp = new NumberOfCallsByTime();

            // These default DateTime values are passed by value, so the processor cannot change
            // them and the closing element is generated with these same values.
            DateTime firstDate = new DateTime();
            DateTime lastDate = new DateTime();

            string dateBasedOnGranularity = "";

            // counter, initializedCount, answeredCount and processHour are passed by ref; whatever
            // values the processor leaves in them are used to build the closing element below.
            var initializedCount = 0;

            var answeredCount = 0;
            var processHour = 0;

            // Call IDs handed to the trend processor; it starts empty on every call of this
            // method.
            List<int> processed = new List<int>();
            if (results.Count > 0)
            {
                // Seeds the period label from the first initialized event, formatted for the
                // chosen granularity.
                dateBasedOnGranularity = ReportHelper.CallDateBaseOnGranularity(granularity, results.First());

                // Returns the label of the last period it reached, which names the element
                // generated next.
                dateBasedOnGranularity = ValraNix.API.Procesors.Report.CallTrendsProcessor.ProcessCallTrends(service, tenantId, granularity, operatorFilter, groupFilter, processed, dateBasedOnGranularity, firstDate, lastDate, combinedDesktop, transferResult, termConnSelectChanged, held, termConnSelectChanged, ref counter, ref initializedCount, ref answeredCount, ref processHour, webNumbers);

                // Builds the element for that last period from the ref totals and appends it, so
                // whenever initialized events exist the desktop list ends with this element.
                resultTemp = ReportHelper.GenerateCallTrendsReportElement(service, granularity, firstDate, lastDate, dateBasedOnGranularity, tenantId, operatorFilter, groupFilter, counter,
                    initializedCount, answeredCount, processHour);

                combinedDesktop.Add(resultTemp);
            }
            else
            {
                // With no initialized desktop events the desktop list stays empty, but web counts
                // below can still fill the report.
                logger.Debug("No results");
            }

            ReportCallSummary result = new ReportCallSummary();
            // Both averages stay 0 unless web counts exist.
            float avg = 0;
            float holdAvg = 0;

            // Only when web counts exist are web and desktop merged and averages computed;
            // otherwise the desktop list is returned as built.
            if (webNumbers.Count > 0)
            {
                var combinedWebDesktop = webService.ConvertWebToFinalCountReport(service, webNumbers, granularity);
                combinedWebDesktop = webService.MergeWebAndDesktop(combinedWebDesktop, combinedDesktop);

                foreach (var webCombined in combinedWebDesktop)
                {
                    // Sums calls and holds over every merged period before scaling.
                    avg += webCombined.AmountOfCalls;
                    holdAvg += webCombined.AmountOfHold;
                }

                // Divides the sums by a fixed period count per granularity (24 for Hour, 30 for
                // Day, 4 for Week, 3 for Month), whatever the actual window is; for example 48
                // calls at Hour granularity give an average of 2. Any other granularity keeps the
                // raw sum.
                if (ReportHelper.Granularity.Hour.Equals(granularity))
                {
                    avg = avg / 24;
                    holdAvg = holdAvg / 24;
                } else if (ReportHelper.Granularity.Day.Equals(granularity))
                {
                    avg = avg / 30;
                    holdAvg = holdAvg / 30;
                } else if (ReportHelper.Granularity.Week.Equals(granularity))
                {
                    avg = avg / 4;
                    holdAvg = holdAvg / 4;
                } else if (ReportHelper.Granularity.Month.Equals(granularity))
                {
                    avg = avg / 3;
                    holdAvg = holdAvg / 3;
                }
                // The merged list replaces the desktop-only list as the report body.
                combinedDesktop = combinedWebDesktop;
            }
            // Reverses the list in place, so periods come out in the opposite order from how they
            // were built or merged.
            combinedDesktop.Reverse();
            result.ReportCallTrendses = combinedDesktop;
            result.CallAvg = avg;
            result.HoldAvg = holdAvg;

            return result;
        }

        public List<ReportTopTransferredCalls> GetTopMostTransferred(CallType type,
            string tenantId, DateTime start, DateTime endTime,
            string operatorFilter, string groupFilter, int max)
        {

            // The initialized, answered and ended lists come pre-filtered from the base service;
            // the extra desktop queries below each sort by StartTime ascending.
            ReportServiceBase service = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);

            var initialized = service.initialized;
            var answered = service.answered;
            var ended = service.ended;
            var ringing = service.ringing;
            var established = service.established;

            FilterDefinitionBuilder<ConsoleEvent> builder = Builders<ConsoleEvent>.Filter;
            var callActive = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName,
                CallType.EvtCallActive.ToString())).SortBy(x => x.StartTime).ToList();
            var callEnded = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName,
                CallType.EvtCallEnded.ToString())).SortBy(x => x.StartTime).ToList();
            var transferred = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName, CallType.EvtTransferResult.ToString())).SortBy(x => x.StartTime).ToList();
            var transferredSelected = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName,
                CallType.EvtTermConnSelectChanged.ToString())).SortBy(x => x.StartTime).ToList();
            var talking = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName,
                CallType.EvtConnTalking.ToString())).SortBy(x => x.StartTime).ToList();

            List<ReportTopTransferredCalls> result = new List<ReportTopTransferredCalls>();

            // The desktop processor runs only when there are initialized desktop calls, and it
            // works on result.
            if (initialized.Count > 0)
            {
                TopMostTransferredProcessor.ProcessTopMostTransferred(initialized, answered, transferred, transferredSelected,
                    transferredSelected, transferredSelected, transferred, ended, result);
            }

            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;
            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;

            FilterDefinitionBuilder<ConsoleEventWeb> builderWeb = Builders<ConsoleEventWeb>.Filter;
            // Web transfers are selected by the EvtTransferResult event name and sorted by Start.
            FilterDefinition<ConsoleEventWeb> baseFilterWeb = service.baseFilterWeb & builderWeb.Eq(entry => entry.EventName,
                            CallType.EvtTransferResult.ToString());
            List<ConsoleEventWeb> transferredWeb = mongoContext.ConsoleEventWeb.Find(baseFilterWeb).SortBy(x => x.Start).ToList();
            List<ConsoleEventWeb> endedWeb = service.endedWeb;
            // The web pass always runs, and it works on the same result list after any desktop
            // pass.
            TopMostTransferredProcessor.ProcessTopMostTransferredWeb(initializedWeb, answeredWeb, transferredWeb, endedWeb, result);
            return result;
        }

        public ReportCallsParkedHoldAndTransferInOne GetCallTrendsSummary(string tenantId, ReportHelper.Granularity granularity, DateTime start,
           DateTime end, string operatorFilter, string groupFilter)
        {
            ReportCallsParkedHoldAndTransferInOne result = new ReportCallsParkedHoldAndTransferInOne();

            // Reuses the full trend computation; only the All property is filled here, and the
            // other properties keep whatever defaults the entity gives them.
            ReportCallSummary allSummary = GetCallTrends(tenantId, granularity, start, end, operatorFilter, groupFilter);

            result.All = allSummary.ReportCallTrendses;
            
            return result;
        }

        public double GetCallTypeAvg(string tenantId, List<CallType> startEvents,
            CallType endEvent, DateTime start, DateTime end, string operatorFilter, string groupFilter)
        {
            // Passes all arguments unchanged to ReportHelper.GetCallTypeAvgByStartEndEvent and
            // returns its value.
            return ReportHelper.GetCallTypeAvgByStartEndEvent(tenantId, startEvents, endEvent, start, end, operatorFilter,
                groupFilter);
        }

        public List<ReportOverallAnsweredVsAbandoned> GetPerformance(DateTime start, DateTime endTime,
            string operatorFilter, string tenantId, string groupFilter, ReportHelper.Granularity granularity)
        {
            ReportServiceBase service = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);

            var initialized = service.initialized;
            var established = service.established;
            var ended = service.ended;
            var ringing = service.ringing;
            var answered = service.answered;

            // Read from application settings as a string and passed unchanged to both processors;
            // a missing key yields null.
            string minimumTime = System.Configuration.ConfigurationManager.AppSettings["minimumTimeToAnswer"];

            List<ReportOverallAnsweredVsAbandoned> result = new List<ReportOverallAnsweredVsAbandoned>();

            ConsoleEvent firstElement;

            string dateBasedOnGranularity;
            // The period label starts from the first initialized desktop event; without desktop
            // events it falls back to the granularity's enum name, for example "Day".
            if (initialized.Count > 0)
            {
                firstElement = initialized.First();
                dateBasedOnGranularity = ReportHelper.CallDateBaseOnGranularity(granularity, firstElement);

            }
            else
            {
                dateBasedOnGranularity = granularity.ToString();
            }

            // Shared by the web and desktop passes, so both see the call IDs that either one
            // records.
            List<int> processedCalls = new List<int>();

            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;
            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;
            List<ConsoleEventWeb> endedWeb = service.endedWeb;

            // The web pass runs before the desktop pass; both receive the same result list and the
            // same starting label.
            ValraNix.API.Procesors.Report.PerformanceProcessor.ProcessPerformanceWeb(start, endTime, granularity, initializedWeb, processedCalls, dateBasedOnGranularity, result, answeredWeb, endedWeb, minimumTime);

            ValraNix.API.Procesors.Report.PerformanceProcessor.ProcessPerformance(start, endTime, granularity, initialized, processedCalls, dateBasedOnGranularity, result, answered, established, ringing, ended, minimumTime);
            
            // Sorts with the element type's default comparison, which
            // ReportOverallAnsweredVsAbandoned has to supply whenever the list holds more than one
            // element.
            result.Sort();
            return result;
        }

        public ReportTrafficAnalysis GetTrafficAnalysis(DateTime start, DateTime endTime,
         string operatorFilter, string tenantId, string groupFilter, ReportHelper.Granularity granularity)
        {
            ReportServiceBase service = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);

            var ended = service.ended;
            var initialized = service.initialized;

            ConsoleEvent firstElement;

            int maxCallDuration;
            double callDurationSum;
            string dateFormat;
            int currentHour;
            double ansDurationSum;
            double maxCallDurationAfterTransferred;
            double maxCallDurationAfterAnswered;
            double maxAnsDuration;

            // Sets the starting maximums, sums, date format and hour through out parameters; only
            // the four maximum values are forwarded to the processors, and they go by value.
            ReportHelper.InitializeCountersForTrafficAnalysis(out maxCallDuration, out callDurationSum, out dateFormat, out currentHour, out ansDurationSum, out maxCallDurationAfterTransferred, out maxCallDurationAfterAnswered, out maxAnsDuration);

            string dateBasedOnGranularity;

            // Without initialized desktop events the label is null, not a granularity name as in
            // GetPerformance.
            if (initialized.Count > 0)
            {
                firstElement = initialized.First();
                dateBasedOnGranularity = ReportHelper.CallDateBaseOnGranularity(granularity, firstElement);

            }
            else
            {
                dateBasedOnGranularity = null;

            }

            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;
            List<ConsoleEventWeb> endedWeb = service.endedWeb;
            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;

            ReportTrafficAnalysis trafficAnalysis = new ReportTrafficAnalysis();

            // Shared by both passes, so call IDs seen in one are visible to the other.
            List<int> processed = new List<int>();

            // Both processors read their events from the service itself and write into
            // trafficAnalysis; the web pass runs first.
            ValraNix.API.Procesors.Report.TrafficAnalisysProcessor.ProcessTrafficAnalisysWeb(service, granularity, processed, dateBasedOnGranularity, maxCallDuration, maxAnsDuration, maxCallDurationAfterAnswered, maxCallDurationAfterTransferred, trafficAnalysis);

            ValraNix.API.Procesors.Report.TrafficAnalisysProcessor.ProcessTrafficAnalisys(service, granularity, processed, dateBasedOnGranularity, maxCallDuration, maxAnsDuration, maxCallDurationAfterAnswered, maxCallDurationAfterTransferred, trafficAnalysis);

            // Sorts the collected rows with their default comparison before returning.
            trafficAnalysis.TrafficAnalysis.Sort();
            return trafficAnalysis;
        }

        public ReportAbandonedCall GetAbbandonedCall(DateTime start, DateTime endTime, string operatorFilter,
            string tenantId, string groupFilter, ReportHelper.Granularity granularity)
        {
            ReportServiceBase service = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);

            var ringing = service.ringing;
            var established = service.established;
            var ended = service.ended;
            var answered = service.answered;
            var initialized = service.initialized;
            ReportAbandonedCall rpt = new ReportAbandonedCall();
            int maxCallDuration;
            double callDurationSum;
            string dateBasedOnGranularity;
            int currentHour;
            double ansDurationSum;
            double maxCallDurationAfterTransferred;
            double maxCallDurationAfterAnswered;
            double maxAnsDuration;

            // The out initialisation also seeds dateBasedOnGranularity, which the next step
            // replaces only when desktop events exist.
            ReportHelper.InitializeCountersForTrafficAnalysis(out maxCallDuration, out callDurationSum, out dateBasedOnGranularity, out currentHour, out ansDurationSum, out maxCallDurationAfterTransferred, out maxCallDurationAfterAnswered, out maxAnsDuration);

            if (initialized.Count > 0)
            {
                var firstElement = initialized.First();
                dateBasedOnGranularity = ReportHelper.CallDateBaseOnGranularity(granularity, firstElement);

            }

            // Holds long IDs, unlike the int lists of the other reports; the web pass and the IDs
            // of the web abandoned calls go into it before the desktop pass reads it.
            List<long> processed = new List<long>();
            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;
            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> endedWeb = service.endedWeb;


            FilterDefinitionBuilder<ConsoleEventWeb> builder = Builders<ConsoleEventWeb>.Filter;
            // Web transfers here use the EvtCallTransferred event name, not EvtTransferResult as
            // in GetTopMostTransferred.
            FilterDefinition<ConsoleEventWeb> baseFilter = service.baseFilterWeb & builder.Eq(entry => entry.EventName,
                            CallType.EvtCallTransferred.ToString());
            List<ConsoleEventWeb> transferred = mongoContext.ConsoleEventWeb.Find(baseFilter).SortBy(x => x.Start).ToList();


            // Web abandoned calls are collected first into rpt.
            ValraNix.API.Procesors.Report.AbandonedProcessor.ProcessAbandonedWeb(initializedWeb, processed, transferred, ringingWeb,
                answeredWeb, endedWeb, rpt);

            // Avoid adding the IDs that were already converted.
            processed.AddRange(rpt.AbandonedCalls.Select(c => c.Id));

            // The desktop pass then works on the same rpt and on the processed list, which now
            // includes the web abandoned-call IDs.
            ValraNix.API.Procesors.Report.AbandonedProcessor.ProcessAbandoned(initialized, processed, answered, established,
                ringing, ended, rpt);

            // OrderBy is stable, so calls abandoned at the same moment keep the order in which the
            // two passes produced them.
            rpt.AbandonedCalls = rpt.AbandonedCalls.OrderBy(c => c.CallAbandonedTime).ToList();
            return rpt;
        }


        public List<ReportSummaryByUser> GetCallSummaryReportByUser(DateTime start, DateTime endTime,
            string operatorFilter, string tenantId, string groupFilter)
        {

            ReportServiceBase service = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);

            // Desktop lists are re-sorted by OperatorId; OrderBy is stable, so events of one
            // operator keep their original relative order.
            var initialized = service.initialized.OrderBy(x => x.OperatorId).ToList();
            var answered = service.answered.OrderBy(x => x.OperatorId).ToList();
            var ended = service.ended.OrderBy(x => x.OperatorId).ToList();
            var ringing = service.ringing.OrderBy(x => x.OperatorId).ToList();
            var established = service.established.OrderBy(x => x.OperatorId).ToList();

            FilterDefinitionBuilder<ConsoleEvent> builder = Builders<ConsoleEvent>.Filter;

            FilterDefinition<ConsoleEvent> baseFilter = service.baseFilter & builder.Eq(entry => entry.EventName, CallType.EvtConnTalking.ToString());

            var answeredCalls = mongoContext.ConsoleEvent.Find(baseFilter).SortBy(x => x.StartTime).ToList();

            FilterDefinition<ConsoleEvent> connEstablishedFilter = service.baseFilter & builder.Eq(entry => entry.EventName,
                CallType.EvtConnEstablished.ToString());

            var connEstablishedCalls = mongoContext.ConsoleEvent.Find(connEstablishedFilter).SortBy(x => x.StartTime).ToList();
            FilterDefinition<ConsoleEvent> callEndedFilter = service.baseFilter & builder.Eq(entry => entry.EventName,
               CallType.EvtCallEnded.ToString());
            var callEndedCalls = mongoContext.ConsoleEvent.Find(callEndedFilter).SortBy(x => x.StartTime).ToList();

            var ringingFilter = service.baseFilter & builder.Eq(entry => entry.EventName, CallType.EvtLineRinging.ToString());
            var ringingCalls = mongoContext.ConsoleEvent.Find(ringingFilter).SortBy(x => x.StartTime).ToList();

            // counter, initializedCount and answeredCount are plain ints passed by value, so each
            // processor starts from 0 and changes made inside one are not seen here or by the
            // other.
            List<int> processedCalls = new List<int>();
            int counter = 0;
            List<ReportSummaryByUser> combined = new List<ReportSummaryByUser>();
            int initializedCount = 0;
            int answeredCount = 0;

            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;
            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;
            List<ConsoleEventWeb> endedWeb = service.endedWeb;

            FilterDefinitionBuilder<ConsoleEventWeb> builderWeb = Builders<ConsoleEventWeb>.Filter;

            FilterDefinition<ConsoleEventWeb> baseFilterWeb = service.baseFilterWeb & builderWeb.Eq(entry => entry.EventName, CallType.EvtConnTalking.ToString());

            var answeredCallsWeb = mongoContext.ConsoleEventWeb.Find(baseFilterWeb).SortBy(x => x.Start).ToList();

            FilterDefinition<ConsoleEventWeb> connEstablishedFilterWeb = service.baseFilterWeb & builderWeb.Eq(entry => entry.EventName,
                CallType.EvtConnEstablished.ToString());
            var connEstablishedCallsWeb = mongoContext.ConsoleEventWeb.Find(connEstablishedFilterWeb).SortBy(x => x.Start).ToList();

            FilterDefinition<ConsoleEventWeb> callEndedFilterWeb = service.baseFilterWeb & builderWeb.Eq(entry => entry.EventName,
               CallType.EvtCallEnded.ToString());
            var callEndedCallsWeb = mongoContext.ConsoleEventWeb.Find(callEndedFilterWeb).SortBy(x => x.Start).ToList();

            // Desktop transfer results, selection changes and holds are fetched unsorted; on the
            // web side, transfers, holds and consultations are selected by CallEventType
            // connection state, not by event name.
            var transferResultCalls = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName, CallType.EvtTransferResult.ToString())).ToList();
            var termConnSelectChangedCalls = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName, CallType.EvtTermConnSelectChanged.ToString())).ToList();
            var heldCalls = mongoContext.ConsoleEvent.Find(service.baseFilter & builder.Eq(entry => entry.EventName, CallType.EvtCallHeld.ToString())).ToList();
            var transferredCallsWeb = mongoContext.ConsoleEventWeb.Find(service.baseFilterWeb & builderWeb.Eq(entry => entry.CallEventType, ConnectionStateWeb.ConnectionState_Transferred)).ToList();
            var heldCallsWeb = mongoContext.ConsoleEventWeb.Find(service.baseFilterWeb & builderWeb.Eq(entry => entry.CallEventType, ConnectionStateWeb.ConnectionState_Held)).ToList();
            var consultCallsWeb = mongoContext.ConsoleEventWeb.Find(service.baseFilterWeb & builderWeb.Eq(entry => entry.CallEventType, ConnectionStateWeb.ConnectionState_Partially_Connected)).ToList();

            // Desktop rows are built first; combined and processedCalls are then handed to the web
            // pass.
            ValraNix.API.Procesors.Report.SummaryByUserProcessor.ProcessSummaryByUser(initialized, processedCalls, answered, established, ringing, ended, transferResultCalls, 
                termConnSelectChangedCalls, heldCalls, termConnSelectChangedCalls, combined, 
                counter, initializedCount, answeredCount);

            ValraNix.API.Procesors.Report.SummaryByUserProcessor.ProcessSummaryByUserWeb(initializedWeb, processedCalls, answeredWeb, ringingWeb, endedWeb, transferredCallsWeb, heldCallsWeb, consultCallsWeb, combined, counter, initializedCount, answeredCount);
            
            return combined;
        }

        public List<ReportSummaryByNumberOutbound> GetSummaryReportByNumber(DateTime start, DateTime endTime,
            string operatorFilter, string tenantId, string groupFilter, Range range)
        {
            var result = new List<ReportSummaryByNumberOutbound>();
            // Any exception in the desktop pass is logged and swallowed; rows built before the
            // failure are kept and still merged with the web rows.
            try
            {
                // Get all events in the timeframe
                ReportServiceBase serviceBase = new ReportServiceBase(tenantId, operatorFilter, groupFilter,
                    start,
                    endTime);

                List<ConsoleEvent> initialized = serviceBase.initialized;
                List<ConsoleEvent> established = serviceBase.established;
                List<ConsoleEvent> ringing = serviceBase.ringing;
                List<ConsoleEvent> ended = serviceBase.ended;
                List<ConsoleEvent> answered = serviceBase.answered;

                // Makes sure each CallId is summarised once, even when several initialized events
                // share it.
                List<int> processedCalls = new List<int>();


                // The Where predicate is evaluated lazily for each element, so once a CallId is
                // added below, later initialized events with that CallId are skipped; for example,
                // initialized events with CallIds 7, 7 and 9 can yield at most two summaries.
                foreach (var initCall in initialized.Where(c => !processedCalls.Contains(c.CallId)))
                {
                    processedCalls.Add(initCall.CallId);

                    // Related events are matched on both CallId and MonitoredNumber, and Find
                    // returns the first match or null.
                    ConsoleEvent ringingCall = ringing.Find(entry => entry.CallId == initCall.CallId &&
                                                                    entry.MonitoredNumber == initCall.MonitoredNumber);
                    ConsoleEvent answeredCall = answered.Find(entry => entry.CallId == initCall.CallId &&
                                                                    entry.MonitoredNumber == initCall.MonitoredNumber);
                    ConsoleEvent establishedCall = established.Find(entry => entry.CallId == initCall.CallId &&
                                                                    entry.MonitoredNumber == initCall.MonitoredNumber);
                    ConsoleEvent endedCall = ended.Find(entry => entry.CallId == initCall.CallId &&
                                                                    entry.MonitoredNumber == initCall.MonitoredNumber);

                    // Only calls that have an answered, an ended and an established event are
                    // counted; the ringing event may be null.
                    if (answeredCall != null && endedCall != null && establishedCall != null)
                    {
                        ReportSummaryByNumberOutbound rpt = new ReportSummaryByNumberOutbound();
                        ReportCallByOperator callByOperator = new ReportCallByOperator();

                        // Get and Calculate inbound or outbound
                        ReportHelper.CalculateStatus(ringingCall, answeredCall, callByOperator, endedCall, initCall);

                        // The Direction set by CalculateStatus maps Outgoing to Outbound and
                        // Incoming to Inbound; anything else, null included, becomes Internal.
                        if ("Outgoing".Equals(callByOperator.Direction))
                        {
                            rpt.CallType = "Outbound";
                        }
                        else if ("Incoming".Equals(callByOperator.Direction))
                        {
                            rpt.CallType = "Inbound";
                        }
                        else
                        {
                            rpt.CallType = "Internal";
                        }

                        // Get CalledNumber                       
                        rpt.CalledNumber = establishedCall.CalledNumber ?? "Good";

                        // Get CallDuration
                        DateTime callFinalTime = endedCall.StartTime;
                        // Duration runs from the established event's StartTime to the ended
                        // event's StartTime; for example 10:00:00 to 10:02:30 gives 150 seconds.
                        TimeSpan duration = callFinalTime.Subtract(establishedCall.StartTime);
                        double convertedDuration = duration.TotalSeconds;

                        // Chk if needs update or create
                        var summaryByNumber = result.FirstOrDefault(c => c.CalledNumber.Equals(rpt.CalledNumber) && rpt.CallType.Equals(c.CallType));
                        // Rows are keyed by called number plus call type, so the same number can
                        // appear once as Inbound and once as Outbound.
                        if (summaryByNumber != null)
                        {
                            // Update the call
                            summaryByNumber.TotalCalls++;
                            summaryByNumber.TotalCallDuration = summaryByNumber.TotalCallDuration + convertedDuration;
                            // Days per range: 30 for Last30Days, 90 for Last3Month, 28 for
                            // Last4Weeks and 1 for Last24Hours.
                            int daysInRange = 0;
                            if (range.Equals(Range.Last30Days))
                            {
                                daysInRange = 30;
                            }
                            else if (range.Equals(Range.Last3Month))
                            {
                                daysInRange = 90;
                            }
                            else if (range.Equals(Range.Last4Weeks))
                            {
                                daysInRange = 28;
                            }
                            else if (range.Equals(Range.Last24Hours))
                            {
                                daysInRange = 1;
                            }
                            // Calls per day over the range; for example 6 calls in Last30Days give
                            // 0.2.
                            summaryByNumber.AvgCallsPerRange = Convert.ToDouble(summaryByNumber.TotalCalls) / Convert.ToDouble(daysInRange);
                            // Running mean updated with the new duration: with a previous average
                            // of 100 seconds, TotalCalls now 2 and a 150-second call, the result
                            // is 100*1/2 + 150/2 = 125.
                            summaryByNumber.AvgCallsDuration = summaryByNumber.AvgCallsDuration * (summaryByNumber.TotalCalls - 1) / (summaryByNumber.TotalCalls) + convertedDuration / (summaryByNumber.TotalCalls);
                        }
                        else
                        {
                            // Create Entry
                            rpt.TotalCalls++;
                            // A new row starts with this call's duration as both its average and
                            // its total.
                            rpt.AvgCallsDuration = convertedDuration;
                            // The same days-per-range mapping as above written as one expression,
                            // with any other range using 1; one call in Last4Weeks gives 1/28.
                            rpt.AvgCallsPerRange = 1.0 / (range.Equals(Range.Last30Days) ? 30 : range.Equals(Range.Last3Month) ? 90 : range.Equals(Range.Last4Weeks) ? 28 : 1);
                            rpt.TotalCallDuration = convertedDuration;
                            result.Add(rpt);
                        }
                    }
                }
            }
            catch (Exception e)
            {              
                // The log records the operator and group filters with the exception, but not the
                // tenant or the dates.
                logger.Error("Error to convert result for GetSummaryReportByNumber with Parameters: OperatorID- " +
                         operatorFilter + " GroupID-" + groupFilter +    " Error: " + e);
            }
            
            // Web summaries are computed for the same parameters and merged with the desktop rows
            // by ReportWebService.
            ReportWebService reportWebService = new ReportWebService();
            List<ReportSummaryByNumberOutbound> resultWeb = reportWebService.GetSummaryReportByNumberWeb(start, endTime,
            operatorFilter, tenantId, groupFilter, range);
            var merged = reportWebService.MergeWebAndDesktopSummaryByNumbers(resultWeb, result);
            return merged;
        }

        /// <summary>
        /// Dump Call
        /// </summary>
        public List<ReportDumpCalls> GetDumpCallSummary(string tenantId, DateTime start, DateTime end, string operatorId,
            string groupFilter, int offset, int max)
        {

            List<ReportDumpCalls> results = new List<ReportDumpCalls>();

            ReportServiceBase service = new ReportServiceBase(tenantId, operatorId, groupFilter, start, end);

            FilterDefinitionBuilder<ConsoleEvent> builder = Builders<ConsoleEvent>.Filter;
            // One query fetches all nine relevant desktop event names at once; the lists below are
            // split from it in memory.
            FilterDefinition<ConsoleEvent> computerFilter = service.baseFilter
                    & (builder.Eq(entry => entry.EventName, CallType.EvtCallActive.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtConnEstablished.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtConnTalking.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtCallHeld.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtTransferResult.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtTermConnSelectChanged.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtLineRinging.ToString())
                            | builder.Eq(entry => entry.EventName, CallType.EvtCallEnded.ToString())
                            | builder.Eq(entry => entry.EventName,
                                CallType.CmdEndCall.ToString()));

            // The second OrderBy becomes the primary key and, being stable, keeps the descending
            // StartTime order within each CallId, so events come grouped by CallId with the newest
            // first.
            List<ConsoleEvent> computer = mongoContext.ConsoleEvent.Find(computerFilter).ToList()
                .OrderByDescending(x => x.StartTime).OrderBy(c => c.CallId).ToList();

            // FindAll keeps that ordering inside each list.
            List<ConsoleEvent> initialized = computer.FindAll(c => c.EventName == CallType.EvtCallActive.ToString());
            List<ConsoleEvent> established = computer.FindAll(c => c.EventName == CallType.EvtConnEstablished.ToString());
            List<ConsoleEvent> answered = computer.FindAll(c => c.EventName == CallType.EvtConnTalking.ToString());
            List<ConsoleEvent> ringing = computer.FindAll(c => c.EventName == CallType.EvtLineRinging.ToString());
            // Both transfer-result and selection-change events count as transfers for the dump.
            List<ConsoleEvent> transferred = computer.FindAll(c => c.EventName == CallType.EvtTransferResult.ToString()
                || c.EventName == CallType.EvtTermConnSelectChanged.ToString());
            List<ConsoleEvent> held = computer.FindAll(c => c.EventName == CallType.EvtCallHeld.ToString());
            List<ConsoleEvent> ended = computer.FindAll(c => c.EventName == CallType.EvtCallEnded.ToString());
            List<ConsoleEvent> endCmd = computer.FindAll(c => c.EventName == CallType.CmdEndCall.ToString());

            // Filled by the web pass and read by the desktop pass, which runs second.
            List<int> processed = new List<int>();

            var builderWeb = Builders<ConsoleEventWeb>.Filter;
            // Web holds and transfers are queried here by event name and sorted by Start; the
            // other web lists come from the base service.
            List<ConsoleEventWeb> heldWeb = mongoContext.ConsoleEventWeb.Find(service.baseFilterWeb & builderWeb.Eq(entry => entry.EventName,
                CallType.EvtCallHeld.ToString())).SortBy(x => x.Start).ToList();
            List<ConsoleEventWeb> transferredWeb = mongoContext.ConsoleEventWeb.Find(service.baseFilterWeb & builderWeb.Eq(entry => entry.EventName,
             CallType.EvtCallTransferred.ToString())).SortBy(x => x.Start).ToList();

            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;
            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;
            List<ConsoleEventWeb> endedWeb = service.endedWeb;

            ValraNix.API.Procesors.Report.DumpProcessor.ProcessDumpWeb(initializedWeb, answeredWeb, ringingWeb, endedWeb, transferredWeb, heldWeb, results, processed);

            ValraNix.API.Procesors.Report.DumpProcessor.ProcessDump(initialized, established, answered, ringing, ended, transferred, held, results, endCmd, processed);

            // The final list is ordered by StartTime ascending across both sources.
            results = results.OrderBy(x => x.StartTime).ToList();
            return results;
        }

        public List<ReportCallByOperator> GetCallsByOperatorId(string tenantId, DateTime start, DateTime end,
            string operatorId, string groupFilter)
        {
            ReportServiceBase service = new ReportServiceBase(tenantId, operatorId, groupFilter, start, end);
           
            List<ReportCallByOperator> result = new List<ReportCallByOperator>();


            logger.Debug("Getting desktop info about user calls");
            // The service's ended list is split into EvtCallEnded events and CmdEndCall commands,
            // which are passed as separate arguments; this class's MongoContext is passed along as
            // well.
            ValraNix.API.Procesors.Report.CallsByOperatorProcessor.ProcessCallsByOperator(service, end, service.initialized, service.established,
                service.answered, service.ringing, service.ended.FindAll(c => c.EventName == CallType.EvtCallEnded.ToString()), result, service.ended.FindAll(c => c.EventName == CallType.CmdEndCall.ToString()),
                mongoContext);


            List<ConsoleEventWeb> initializedWeb = service.initializedWeb;
            List<ConsoleEventWeb> answeredWeb = service.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = service.ringingWeb;
            List<ConsoleEventWeb> endWeb = service.endedWeb;

            logger.Debug("Getting web info about user calls");
            // Web calls are processed after the desktop ones, into the same result list.
            CallsByOperatorProcessor.ProcessCallsByOperatorWeb(initializedWeb, answeredWeb, ringingWeb, endWeb, result);
            
            return result;

        }

        public List<ReportEmergencyCallByGroup> GetEmergencyCallsByOperatorId(string tenantId, DateTime start,
            DateTime end, string operatorId, string groupFilter)
        {
            List<ReportEmergencyCallByGroup> results = new List<ReportEmergencyCallByGroup>();

            // This constructor receives only a flag, the group filter and the window; tenantId and
            // operatorId are not given to it.
            ReportServiceBase service = new ReportServiceBase(true, groupFilter, start, end);

            logger.Debug("Getting emergency calls because group is null!");
            // Results come only from the service's emergencyWeb list; no desktop events are read.
            ValraNix.API.Procesors.Report.EmergencyCallsByGroupProcessor.ProcessEmergencyCallsByGroupIdWeb(service.emergencyWeb, results);

            return results;

        }
    }
}
