/*
 * Builds call reports from web console events and merges them with matching desktop report rows.
 * GetNumberOfCalls takes the event lists already loaded on a ReportServiceBase and queries MongoDB
 * for parked, consult, held and transferred events under the same base filter. It passes
 * everything to CallTrendsProcessor to get per-granularity call-type rows, which
 * ConvertWebToFinalCountReport folds into one count row per time bucket. The two merge methods
 * pair web and desktop entries and remove the paired ones from the caller's lists.
 * GetSummaryReportByNumberWeb builds per-number summaries from its own ReportServiceBase.
 */
using valranix.Entities.Reporting;
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Procesors.Report;
using log4net;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static ValraNix.API.Services.ReportService;

namespace ValraNix.API.Services
{
    public class ReportWebService
    {
        /// <summary>
        /// Created by the constructor and used only by GetNumberOfCalls for its four extra event
        /// queries.
        /// </summary>
        private MongoContext _mongoContext;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ReportWebService()
        {
            _mongoContext = new MongoContext();
        }

        /// <summary>
        /// Returns an empty list as soon as the base has no initialized web events, so no database
        /// query runs in that case.
        /// </summary>
        public List<CallTypeInGranularity> GetNumberOfCalls(string tenantId, ReportHelper.Granularity granularity, DateTime start, DateTime end, string operatorFilter, string groupFilter, ReportServiceBase reportServiceBase)
        {
            List<ConsoleEventWeb> initializedWeb = reportServiceBase.initializedWeb;
            if (initializedWeb.Count == 0)
            {
                return new List<CallTypeInGranularity>();
            }
            List<ConsoleEventWeb> answered = reportServiceBase.answeredWeb;
            List<ConsoleEventWeb> ringing = reportServiceBase.ringingWeb;
            List<ConsoleEventWeb> ended = reportServiceBase.endedWeb;
            List<CallTypeInGranularity> callTypeList = new List<CallTypeInGranularity>();

            // Each filter ANDs the shared base filter with one event type, and each Find is a
            // separate query whose results are fully loaded into memory.
            FilterDefinitionBuilder<ConsoleEventWeb> builder = Builders<ConsoleEventWeb>.Filter;
            FilterDefinition<ConsoleEventWeb> filterParked = reportServiceBase.baseFilterWeb & builder.Eq(x => x.CallEventType, ConnectionStateWeb.ConnectionState_Parked);
            List<ConsoleEventWeb> listParked = _mongoContext.ConsoleEventWeb.Find(filterParked).ToList();
            FilterDefinition<ConsoleEventWeb> filterConsult = reportServiceBase.baseFilterWeb & builder.Eq(x => x.CallEventType, ConnectionStateWeb.ConnectionState_Partially_Connected);
            List<ConsoleEventWeb> listConsult = _mongoContext.ConsoleEventWeb.Find(filterConsult).ToList();
            FilterDefinition<ConsoleEventWeb> filterHoldResume = reportServiceBase.baseFilterWeb & builder.Eq(x => x.CallEventType, ConnectionStateWeb.ConnectionState_Held);
            List<ConsoleEventWeb> listHold = _mongoContext.ConsoleEventWeb.Find(filterHoldResume).ToList();
            FilterDefinition<ConsoleEventWeb> filterTransfer = reportServiceBase.baseFilterWeb & builder.Eq(x => x.CallEventType, ConnectionStateWeb.ConnectionState_Transferred);
            List<ConsoleEventWeb> listTransfer = _mongoContext.ConsoleEventWeb.Find(filterTransfer).ToList();
            string time = "";
            if (initializedWeb.Count <= 0)
            {
                _log.Debug("There is no calls");
                return callTypeList;
            }
            // These go to the processor as an empty list and two DateTime.MinValue values.
            List<int> idList = new List<int>();
            DateTime timeStart = new DateTime();
            DateTime timeEnd = new DateTime();
            // First() cannot throw here because the empty case already returned above; the time
            // key is derived from whichever event is first in initializedWeb.
            ConsoleEventWeb firstCall = initializedWeb.First();
            time = ReportHelper.CallDateBaseOnGranularityWeb(granularity, firstCall);

            callTypeList = CallTrendsProcessor.ProcessCallTrendsWeb(tenantId, granularity, operatorFilter, groupFilter, idList, time, timeStart, timeEnd, initializedWeb, answered, ringing, listTransfer, listHold, listConsult, listParked, ended);
            return callTypeList;
        }

        /// <summary>
        /// Groups rows by their Granularity string and turns each group into one row of counts per
        /// WebCallType. For example, a group with a Call row and two Hold rows of 10 and 30 seconds
        /// gives AmountOfCalls 1, AmountOfHold 2 and AvgHold 20. The cast to double? makes Average
        /// return null for a group with no Hold rows instead of throwing, and GetValueOrDefault
        /// turns that into 0.
        /// </summary>
        public List<NumberOfCallsByTime> ConvertWebToFinalCountReport(ReportServiceBase reportServiceBase, List<CallTypeInGranularity> callsByGran, ReportHelper.Granularity gran)
        {
            List<NumberOfCallsByTime> finalList = new List<NumberOfCallsByTime>();
            IEnumerable<IGrouping<string, CallTypeInGranularity>> callsGroupWeb = callsByGran.GroupBy(c => c.Granularity);
            IEnumerable<NumberOfCallsByTime> callByGranularity = callsGroupWeb.Select(c => new NumberOfCallsByTime
            {
                AmountOfCalls = c.Count(c => c.CallType.Equals(WebCallType.Call)),
                AmountOfConsultTransferred = c.Count(c => c.CallType.Equals(WebCallType.Consult)),
                AmountOfHold = c.Count(c => c.CallType.Equals(WebCallType.Hold)),
                AmountOfParked = c.Count(c => c.CallType.Equals(WebCallType.Parked)),
                AmountOfTransferred = c.Count(c => c.CallType.Equals(WebCallType.Transferred)),
                Time = c.First().Granularity,
                AvgHold = c.Where(c => c.CallType.Equals(WebCallType.Hold)).Average(c => (double?)c.CallDuration).GetValueOrDefault()
            });

            // Enumerating runs the deferred query; groups come out in the order each granularity
            // first appears in callsByGran.
            foreach (NumberOfCallsByTime cbt in callByGranularity)
            {
                finalList.Add(cbt);
            }

            return finalList;
        }

        /// <summary>
        /// Pairs each web row with the first desktop row whose CompareTo returns 0, and sums the
        /// counts into a new row. Rows with no partner are kept unchanged. Both input lists are
        /// changed in place: paired rows are removed from them.
        /// </summary>
        public List<NumberOfCallsByTime> MergeWebAndDesktop(List<NumberOfCallsByTime> web, List<NumberOfCallsByTime> desktop)
        {
            List<NumberOfCallsByTime> toRemove = new List<NumberOfCallsByTime> { };
            List<NumberOfCallsByTime> toRemoveW = new List<NumberOfCallsByTime> { };
            List<NumberOfCallsByTime> result = new List<NumberOfCallsByTime>();
            foreach (NumberOfCallsByTime c in web)
            {
                foreach (NumberOfCallsByTime p in desktop)
                {
                    if (c.CompareTo(p) == 0)
                    {
                        NumberOfCallsByTime merged = new NumberOfCallsByTime();
                        merged.AmountOfCalls = c.AmountOfCalls + p.AmountOfCalls;
                        merged.AmountOfConsultTransferred = c.AmountOfConsultTransferred + p.AmountOfConsultTransferred;
                        merged.AmountOfHold = c.AmountOfHold + p.AmountOfHold;
                        merged.AmountOfParked = c.AmountOfParked + p.AmountOfParked;
                        merged.AmountOfTransferred = c.AmountOfTransferred + p.AmountOfTransferred;
                        // A plain mean of the two averages, not weighted by hold counts: web 10
                        // and desktop 30 give 20 whatever AmountOfHold is on each side.
                        merged.AvgHold = (c.AvgHold + p.AvgHold) / 2;
                        merged.Time = c.Time;

                        // Removal is deferred until after the loops because changing a List while
                        // foreach enumerates it throws InvalidOperationException.
                        toRemove.Add(c);
                        toRemoveW.Add(p);
                        result.Add(merged);
                        break;
                    }
                }
            }

            // List.Remove drops the first element that Equals n, so this edits the caller's list.
            foreach (NumberOfCallsByTime n in toRemove)
            {
                web.Remove(n);
            }
            foreach (NumberOfCallsByTime n in toRemoveW)
            {
                desktop.Remove(n);
            }
            // Unpaired leftovers from both sides are appended, and Sort orders the whole list
            // using NumberOfCallsByTime's own comparison.
            result = result.Concat(web).Concat(desktop).ToList();
            result.Sort();
            return result;
        }

        /// <summary>
        /// Entries pair only when both CalledNumber and CallType match. Totals are summed and
        /// averages halved, so web (3 calls, avg 40 s) with desktop (1 call, avg 20 s) gives 4
        /// calls and avg 30 s. Paired entries are removed from both input lists.
        /// </summary>
        public List<ReportSummaryByNumberOutbound> MergeWebAndDesktopSummaryByNumbers(List<ReportSummaryByNumberOutbound> web, List<ReportSummaryByNumberOutbound> desktop)
        {
            List<ReportSummaryByNumberOutbound> toRemove = new List<ReportSummaryByNumberOutbound>();
            List<ReportSummaryByNumberOutbound> toRemoveW = new List<ReportSummaryByNumberOutbound>();
            List<ReportSummaryByNumberOutbound> result = new List<ReportSummaryByNumberOutbound>();
            foreach (ReportSummaryByNumberOutbound c in web)
            {
                foreach (ReportSummaryByNumberOutbound p in desktop)
                {
                    if (c.CalledNumber.Equals(p.CalledNumber))
                    {
                        if (c.CallType.Equals(p.CallType))
                        {
                            ReportSummaryByNumberOutbound merged = new ReportSummaryByNumberOutbound();
                            merged.TotalCallDuration = p.TotalCallDuration + c.TotalCallDuration;
                            merged.AvgCallsDuration = (p.AvgCallsDuration + c.AvgCallsDuration) / 2;
                            merged.AvgCallsPerRange = (p.AvgCallsPerRange + c.AvgCallsPerRange) / 2;
                            merged.CallType = p.CallType;
                            merged.TotalCalls = p.TotalCalls + c.TotalCalls;
                            merged.CalledNumber = p.CalledNumber;

                            toRemove.Add(c);
                            toRemoveW.Add(p);
                            result.Add(merged);
                            break;
                        }
                    }
                }
            }

            foreach (ReportSummaryByNumberOutbound n in toRemove)
            {
                web.Remove(n);
            }
            foreach (ReportSummaryByNumberOutbound n in toRemoveW)
            {
                desktop.Remove(n);
            }
            // OrderBy is stable, so merged entries stay ahead of unpaired ones that share a
            // number.
            IEnumerable<ReportSummaryByNumberOutbound> combined = result.Concat(web).Concat(desktop);
            result = combined.OrderBy(c => c.CalledNumber).ToList();
            return result;
        }

        /// <summary>
        /// Builds one summary entry per called number and call type from web events in the range.
        /// Only the first initialized event for each CiscoCallId is used.
        /// </summary>
        public List<ReportSummaryByNumberOutbound> GetSummaryReportByNumberWeb(DateTime start, DateTime endTime, string operatorFilter, string tenantId, string groupFilter, Range range)
        {
            ReportServiceBase reportServiceBase = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, endTime);
            List<ConsoleEventWeb> initialized = reportServiceBase.initializedWeb;
            List<ConsoleEventWeb> answered = reportServiceBase.answeredWeb;
            List<ConsoleEventWeb> ended = reportServiceBase.endedWeb;
            List<ConsoleEventWeb> ringing = reportServiceBase.ringingWeb;
            List<int> idList = new List<int>();
            List<ReportSummaryByNumberOutbound> finalReport = new List<ReportSummaryByNumberOutbound>();
            // The Where is evaluated lazily on each step, so it sees ids added to idList inside
            // the loop; that is what skips repeat events for the same call id.
            foreach (ConsoleEventWeb c in initialized.Where(c => !idList.Contains(c.CiscoCallId)))
            {
                idList.Add(c.CiscoCallId);
                // Matches use both call id and operator, and Find returns null when nothing
                // matches.
                ConsoleEventWeb endedCall = ended.Find(x => x.CiscoCallId == c.CiscoCallId && x.OperatorId == c.OperatorId);
                ConsoleEventWeb ringingCall = ringing.Find(x => x.CiscoCallId == c.CiscoCallId && x.OperatorId == c.OperatorId);
                ConsoleEventWeb answeredCall = answered.Find(x => x.CiscoCallId == c.CiscoCallId && x.OperatorId == c.OperatorId);
                // Calls with no ended event are left out of the report entirely.
                if (endedCall != null)
                {
                    ReportSummaryByNumberOutbound temp = new ReportSummaryByNumberOutbound();
                    // The label comes from the call direction; "Manqué" below overrides it when
                    // the call rang but has no answered event.
                    ConnectionDirection connectionDirection = ConnectionDirection.OUTGOING;
                    if (connectionDirection.Equals(c.Direction))
                        temp.CallType = "Sortant";
                    else
                    {
                        connectionDirection = ConnectionDirection.INCOMING;
                        if (connectionDirection.Equals(c.Direction))
                            temp.CallType = "Entrant";
                    }
                    if (ringingCall != null && answeredCall == null)
                        temp.CallType = "Manqué";
                    temp.CalledNumber = c.CalledAddress ?? "inconnu";
                    // The duration is the ended event's Start minus the initialized event's Start,
                    // in seconds: 10:00:00 to 10:02:30 gives 150.
                    DateTime endedAt = endedCall.Start;
                    TimeSpan time = endedAt.Subtract(c.Start);
                    double timeD = time.TotalSeconds;
                    // Looks for an existing entry with the same number and type so repeat calls
                    // add to it instead of creating a new one.
                    var summary = finalReport.FirstOrDefault(g => g.CalledNumber.Equals(temp.CalledNumber) && temp.CallType.Equals(g.CallType));
                    if (summary != null)
                    {
                        summary.TotalCalls = summary.TotalCalls + 1;
                        // Maps the range to a day count used as the divisor for calls per day: 30,
                        // 90, 28 or 1.
                        int daysInRange = 0;
                        if (range.Equals(Range.Last30Days))
                            daysInRange = 30;
                        if (range.Equals(Range.Last3Month))
                            daysInRange = 90;
                        if (range.Equals(Range.Last4Weeks))
                            daysInRange = 28;
                        if (range.Equals(Range.Last24Hours))
                            daysInRange = 1;
                        // Recomputed from the new total, so 6 calls over Last30Days gives 0.2.
                        summary.AvgCallsPerRange = (double)summary.TotalCalls / daysInRange;
                        summary.TotalCallDuration = summary.TotalCallDuration + timeD;
                        // A running mean: the old average is scaled by (n-1)/n and the new
                        // duration is added as x/n. An old average of 100 over 2 calls plus a
                        // 160-second call gives 66.67 + 53.33 = 120.
                        summary.AvgCallsDuration = ((summary.AvgCallsDuration * (summary.TotalCalls - 1)) / summary.TotalCalls) + timeD / summary.TotalCalls;
                    }
                    else
                    {
                        // First call for this number and type, so the total duration and average
                        // both start at this call's duration.
                        temp.TotalCalls = temp.TotalCalls + 1;
                        temp.TotalCallDuration = timeD;
                        // Same day mapping as above, in one expression, giving 1/30 for
                        // Last30Days.
                        temp.AvgCallsPerRange = 1.0 / (range.Equals(Range.Last30Days) ? 30 : range.Equals(Range.Last3Month) ? 90 : range.Equals(Range.Last4Weeks) ? 28 : 1);
                        temp.AvgCallsDuration = timeD;
                        finalReport.Add(temp);
                    }
                }
            }
            return finalReport;
        }
    }
}
