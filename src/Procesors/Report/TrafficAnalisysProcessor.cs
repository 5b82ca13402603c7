/*
 * Builds traffic-analysis rows for a report from call events held by a ReportServiceBase, in two
 * parallel forms: one over ConsoleEvent lists and one over ConsoleEventWeb lists. Each public
 * method walks the initialized events once and groups them into date buckets by the requested
 * granularity. For the current bucket it accumulates the incoming-call count and the duration
 * total, maximum and minimum. When the bucket changes, and once more at the end, it looks up the
 * busiest hour of that bucket's day through a private helper and appends a row to finalReport
 * through ReportHelper.FillReportTrafficAnalysis. The caller's callIdProcessedList is shared
 * state, and ids added here are skipped on later calls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValraNix.API.Services;
using log4net;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Entities;

namespace ValraNix.API.Procesors.Report
{
    /// <summary>
    /// Every member is static, so the counters live only in method parameters and locals, and
    /// nothing is kept between calls except what the caller passes in.
    /// </summary>
    public class TrafficAnalisysProcessor
    {
        /// <summary>
        /// Logger named after this class, used only for the debug message written when a day's
        /// event lists come back empty.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The counter and bucket parameters are passed by value, so they seed the first bucket but
        /// the caller never sees their updated values; only finalReport and callIdProcessedList
        /// carry results out. If callGranularityBefore is null and there are no initialized events,
        /// nothing is appended.
        /// </summary>
        public static void ProcessTrafficAnalisys(ReportServiceBase reportServiceBase, ReportHelper.Granularity granularity, List<int> callIdProcessedList, string callGranularityBefore, int incomingCalls, 
            double incomingCallsTotalDuration, double incomingCallDurationMax, double incomingCallDurationMin, ReportTrafficAnalysis finalReport)
        {
            List<ConsoleEvent> initializedPlain = reportServiceBase.initialized;
            List<ConsoleEvent> ringingPlain = reportServiceBase.ringing;
            List<ConsoleEvent> establishedPlain = reportServiceBase.established;
            List<ConsoleEvent> answeredPlain = reportServiceBase.answered;
            List<ConsoleEvent> endedPlain = reportServiceBase.ended;
           
            // Seeds the current bucket from the first initialized event so the first iteration
            // does not flush. When a bucket is passed in and differs from the first event's
            // bucket, the passed-in counters are flushed as that bucket's row first.
            if (callGranularityBefore == null && initializedPlain.Count > 0)
                callGranularityBefore = ReportHelper.CallDateBaseOnGranularity(granularity, initializedPlain.First());

            // Where is evaluated lazily, so the Contains check runs as each event is reached.
            // Because the id is added inside the loop, a later initialized event with an
            // already-seen CallId is skipped, and so are ids left in the list by earlier calls.
            foreach (ConsoleEvent ceInitialized in initializedPlain.Where(c => !callIdProcessedList.Contains(c.CallId)))
            {
                callIdProcessedList.Add(ceInitialized.CallId);
                string dateBase = ReportHelper.CallDateBaseOnGranularity(granularity, ceInitialized);
                // A bucket change closes the previous bucket: its row is written with the counters
                // gathered so far, then the counters are reset and the new bucket becomes current.
                // Events are expected in date order; a bucket that reappears after another one
                // gets a second row.
                if (!dateBase.Equals(callGranularityBefore))
                {
                    // The bucket string must split on '-' or '/' into at least three parts. The
                    // first three are passed on, and the range is always a whole day, whatever
                    // granularity the report uses.
                    string[] words = callGranularityBefore.Split('-', '/');
                    ReportHelper.StartEnd startEnd = ReportHelper.StartEndFromGranularity(ReportHelper.Granularity.Day, words[0], words[1], words[2], "", "");
                    Tuple<string, int> granularityBeforeWithMaxSimultaneousCalls = GetMaximunSimultaneousCallsPerGranularityBefore(startEnd, reportServiceBase);
                    ReportHelper.FillReportTrafficAnalysis(callGranularityBefore, incomingCalls, incomingCallsTotalDuration,
                        incomingCallDurationMax, incomingCallDurationMin, granularityBeforeWithMaxSimultaneousCalls, finalReport);
                    // Only the incoming counters are reset through these out parameters; the other
                    // outputs are discarded dummies.
                    ReportHelper.InitializeCountersForTrafficAnalysis(out incomingCalls, out double averageIncomingCallDurationDummy, out 
                        string datemaxSimultaneousCallsDummy, out int maxSimultaneousCallsDummy, out double averageOutgoingCallDurationDummy, out 
                        incomingCallDurationMin, out incomingCallDurationMax, out incomingCallsTotalDuration);
                    callGranularityBefore = dateBase;
                }
                // Each lifecycle event is matched to the initialized one by CallId and
                // MonitoredNumber; Find returns the first match or null.
                ConsoleEvent ringingExtended = ringingPlain.Find(c => c.CallId == ceInitialized.CallId && c.MonitoredNumber == ceInitialized.MonitoredNumber);
                ConsoleEvent establishedExtended = establishedPlain.Find(c => c.CallId == ceInitialized.CallId && c.MonitoredNumber == ceInitialized.MonitoredNumber);
                ConsoleEvent answeredExtended = answeredPlain.Find(c => c.CallId == ceInitialized.CallId && c.MonitoredNumber == ceInitialized.MonitoredNumber);
                ConsoleEvent endedExtended = endedPlain.Find(c => c.CallId == ceInitialized.CallId && c.MonitoredNumber == ceInitialized.MonitoredNumber);

                // Only calls that have answered, established and ended events are counted. The
                // ringing event may be null and is passed on as is.
                if (answeredExtended != null && establishedExtended != null && endedExtended != null)
                {
                    ReportCallByOperator call = new ReportCallByOperator();
                    // call starts empty and is read after CalculateStatus; only its Direction text
                    // and Duration are used here.
                    ReportHelper.CalculateStatus(ringingExtended, answeredExtended, call, endedExtended, ceInitialized);
                    if (CallDirection.Incoming.ToString().Equals(call.Direction))
                    {
                        incomingCalls++;
                        // Calls of 0.5 seconds or less still raise incomingCalls but leave the
                        // total, max and min untouched. For durations 0.3 and 10 in one bucket,
                        // incomingCalls is 2 while the total is 10.
                        if (call.Duration > 0.5)
                        {
                            incomingCallsTotalDuration += call.Duration;
                            if (call.Duration > incomingCallDurationMax)
                                incomingCallDurationMax = call.Duration;
                            if (call.Duration < incomingCallDurationMin) 
                                incomingCallDurationMin = call.Duration;
                        }
                    }
                }
            }

            // Flushes the last open bucket, since the loop writes a row only when the bucket
            // changes. When a bucket was passed in but no new events were processed, this still
            // writes a row with the passed-in counters.
            if (callGranularityBefore != null)
            {
                string[] words = callGranularityBefore.Split('-', '/');
                ReportHelper.StartEnd startEnd = ReportHelper.StartEndFromGranularity(ReportHelper.Granularity.Day, words[0], words[1], words[2], "", "");
                Tuple<string, int> granularityBeforeWithMaxSimultaneousCalls = GetMaximunSimultaneousCallsPerGranularityBefore(startEnd, reportServiceBase);
                ReportHelper.FillReportTrafficAnalysis(callGranularityBefore, incomingCalls, incomingCallsTotalDuration, incomingCallDurationMax, 
                    incomingCallDurationMin, granularityBeforeWithMaxSimultaneousCalls, finalReport);
            }
        }

        /// <summary>
        /// Web counterpart of ProcessTrafficAnalisys with the same bucketing, flushing and
        /// parameter rules, working over ConsoleEventWeb lists keyed by CiscoCallId.
        /// </summary>
        public static void ProcessTrafficAnalisysWeb(ReportServiceBase reportServiceBase, ReportHelper.Granularity granularity, List<int> callIdProcessedList, string callGranularityBefore, int incomingCalls,
            double incomingCallsTotalDuration, double incomingCallDurationMax, double incomingCallDurationMin, ReportTrafficAnalysis finalReport)
        {
            List<ConsoleEventWeb> initializedWebPlain = reportServiceBase.initializedWeb;
            List<ConsoleEventWeb> ringingWebPlain = reportServiceBase.ringingWeb;
            List<ConsoleEventWeb> endedWebPlain = reportServiceBase.endedWeb;
            List<ConsoleEventWeb> answeredWebPlain = reportServiceBase.answeredWeb;

            if (callGranularityBefore == null && initializedWebPlain.Count > 0)
            {
                ConsoleEventWeb ceFirst = initializedWebPlain.First();
                callGranularityBefore = ReportHelper.CallDateBaseOnGranularityWeb(granularity, ceFirst);
            }

            // Same lazy filter as the non-web path: adding the CiscoCallId inside the loop makes
            // later events with that id get skipped.
            foreach (ConsoleEventWeb ceInitializedWeb in initializedWebPlain.Where(c => !callIdProcessedList.Contains(c.CiscoCallId)))
            {
                callIdProcessedList.Add(ceInitializedWeb.CiscoCallId);
                string dateBase = ReportHelper.CallDateBaseOnGranularityWeb(granularity, ceInitializedWeb);
                if (!dateBase.Equals(callGranularityBefore))
                {
                    string[] words = callGranularityBefore.Split('-', '/');
                    ReportHelper.StartEnd startEnd = ReportHelper.StartEndFromGranularity(ReportHelper.Granularity.Day, words[0], words[1], words[2], "", "");
                    Tuple<string, int> granularityBeforeWithMaxSimultaneousCalls = GetMaximunSimultaneousCallsPerGranularityBeforeWeb(startEnd, reportServiceBase);
                    ReportHelper.FillReportTrafficAnalysis(callGranularityBefore, incomingCalls, incomingCallsTotalDuration,
                        incomingCallDurationMax, incomingCallDurationMin, granularityBeforeWithMaxSimultaneousCalls, finalReport);
                    ReportHelper.InitializeCountersForTrafficAnalysis(out incomingCalls, out double averageIncomingCallDurationDummy, out
                        string datemaxSimultaneousCallsDummy, out int maxSimultaneousCallsDummy, out double averageOutgoingCallDurationDummy, out 
                        incomingCallDurationMin, out incomingCallDurationMax, out incomingCallsTotalDuration);
                    callGranularityBefore = dateBase;
                }
                // Matching here uses CiscoCallId and OperatorId rather than a monitored number.
                ConsoleEventWeb ringingExtendedWeb = ringingWebPlain.Find(c => c.CiscoCallId == ceInitializedWeb.CiscoCallId && c.OperatorId == ceInitializedWeb.OperatorId);
                ConsoleEventWeb endedExtendedWeb = endedWebPlain.Find(c => c.CiscoCallId == ceInitializedWeb.CiscoCallId && c.OperatorId == ceInitializedWeb.OperatorId);
                ConsoleEventWeb answeredExtendedWeb = answeredWebPlain.Find(c => c.CiscoCallId == ceInitializedWeb.CiscoCallId && c.OperatorId == ceInitializedWeb.OperatorId);

                // A call counts only when it has both an answered and an ended event. Direction is
                // read straight from the initialized event instead of being derived by
                // CalculateStatus.
                if (answeredExtendedWeb != null && endedExtendedWeb != null)
                {
                    if (ConnectionDirection.INCOMING.Equals(ceInitializedWeb.Direction))
                    {
                        incomingCalls++;
                        // Duration runs from the answered event's Start to the ended event's
                        // Start; answered at 10:00:05 and ended at 10:02:35 gives 150 seconds.
                        TimeSpan callDuration = endedExtendedWeb.Start.Subtract(answeredExtendedWeb.Start);
                        double duration = callDuration.TotalSeconds;
                        if (duration > 0.5)
                        {
                            incomingCallsTotalDuration += duration;
                            if (duration > incomingCallDurationMax)
                                incomingCallDurationMax = duration;
                            if (duration < incomingCallDurationMin)
                                incomingCallDurationMin = duration;
                        }
                    }
                }
            }

            if (callGranularityBefore != null)
            {
                string[] words = callGranularityBefore.Split('-', '/');
                ReportHelper.StartEnd startEnd = ReportHelper.StartEndFromGranularity(ReportHelper.Granularity.Day, words[0], words[1], words[2], "", "");
                Tuple<string, int> granularityBeforeWithMaxSimultaneousCalls = GetMaximunSimultaneousCallsPerGranularityBeforeWeb(startEnd, reportServiceBase);
                ReportHelper.FillReportTrafficAnalysis(callGranularityBefore, incomingCalls, incomingCallsTotalDuration, incomingCallDurationMax, 
                    incomingCallDurationMin, granularityBeforeWithMaxSimultaneousCalls, finalReport);
            }
        }

        /// <summary>
        /// Finds the hour with the most counted incoming calls within startEnd and returns that
        /// hour's bucket string and count. The events come from a new ReportServiceBase built with
        /// the original's tenant, operator and group filters but the given start and end.
        /// </summary>
        private static Tuple<string, int> GetMaximunSimultaneousCallsPerGranularityBeforeWeb(ReportHelper.StartEnd startEnd, ReportServiceBase reportServiceBaseOriginal)
        {
            ReportServiceBase reportServiceBase = new ReportServiceBase(reportServiceBaseOriginal.tenantId, reportServiceBaseOriginal.operatorFilter, reportServiceBaseOriginal.groupFilter, startEnd.Start, startEnd.End);
            List<ConsoleEventWeb> initializedWeb = reportServiceBase.initializedWeb;
            List<ConsoleEventWeb> answeredWeb = reportServiceBase.answeredWeb;
            List<ConsoleEventWeb> ringingWeb = reportServiceBase.ringingWeb;
            List<ConsoleEventWeb> endedWeb = reportServiceBase.endedWeb;
            int countCallsOnSameHour = 0;
            int maxSimultaneousCalls = 0;
            string maxSimultaneousCallsDate = "";
            string dateHour;

            // With no initialized events in range, returns the hour bucket of the range start
            // paired with zero.
            if (initializedWeb.Count <= 0)
            {
                log.Debug("NOT GOOD CHECK FILTER DATE");
                ConsoleEventWeb cc = new ConsoleEventWeb { Start = startEnd.Start };
                return Tuple.Create(ReportHelper.CallDateBaseOnGranularityWeb(ReportHelper.Granularity.Hour, cc), 0);
            }
            else
            {
                // Counting runs hour bucket by hour bucket in event order. A bucket's count is
                // compared with the best so far only when the next bucket begins, and once more
                // after the loop.
                string hourConsoleEvent = ReportHelper.CallDateBaseOnGranularityWeb(ReportHelper.Granularity.Hour, initializedWeb.First());
                List<int> callIdProcessed = new List<int>();
                // callIdProcessed is local, so each call id is counted at most once per day,
                // independent of the caller's list. The lazy Where sees ids added at the bottom of
                // the loop.
                foreach (ConsoleEventWeb ce in initializedWeb.Where(c => !callIdProcessed.Contains(c.CiscoCallId)))
                {
                    dateHour = ReportHelper.CallDateBaseOnGranularityWeb(ReportHelper.Granularity.Hour, ce);
                    if (!dateHour.Equals(hourConsoleEvent))
                    {
                        // The strict comparison keeps the earliest hour on a tie: counts of 3, 5
                        // and 5 for three successive hours return the second hour with 5. If no
                        // hour has a counted call, the date stays empty and the count stays 0.
                        if (countCallsOnSameHour > maxSimultaneousCalls)
                        {
                            maxSimultaneousCalls = countCallsOnSameHour;
                            maxSimultaneousCallsDate = hourConsoleEvent;
                        }
                        countCallsOnSameHour = 0;
                        hourConsoleEvent = dateHour;
                    }
                    ConsoleEventWeb answeredExtendedWeb = answeredWeb.Find(c => c.CiscoCallId == ce.CiscoCallId && c.OperatorId == ce.OperatorId);
                    ConsoleEventWeb ringingExtendedWeb = ringingWeb.Find(c => c.CiscoCallId == ce.CiscoCallId && c.OperatorId == ce.OperatorId);
                    ConsoleEventWeb endedExtendedWeb = endedWeb.Find(c => c.CiscoCallId == ce.CiscoCallId && c.OperatorId == ce.OperatorId);
                    if (answeredExtendedWeb != null && endedExtendedWeb != null)
                    {
                        ConnectionDirection direction = ConnectionDirection.INCOMING;
                        if (direction.Equals(ce.Direction))
                            countCallsOnSameHour++;
                    }
                    // The id is recorded whether or not the call was counted, so later events with
                    // the same id are skipped even when this one was incomplete.
                    callIdProcessed.Add(ce.CiscoCallId);
                }
                if (countCallsOnSameHour > maxSimultaneousCalls)
                {
                    maxSimultaneousCalls = countCallsOnSameHour;
                    maxSimultaneousCallsDate = hourConsoleEvent;
                }
                return Tuple.Create(maxSimultaneousCallsDate, maxSimultaneousCalls);
            }
        }

        /// <summary>
        /// Non-web counterpart of the hour search above. It counts a call only when answered,
        /// established and ended events match by CallId and MonitoredNumber and the Direction read
        /// back from CalculateStatus is Incoming.
        /// </summary>
        private static Tuple<string, int> GetMaximunSimultaneousCallsPerGranularityBefore(ReportHelper.StartEnd startEnd, ReportServiceBase reportServiceBaseOriginal)
        {
            ReportServiceBase reportServiceBase = new ReportServiceBase(reportServiceBaseOriginal.tenantId, reportServiceBaseOriginal.operatorFilter, reportServiceBaseOriginal.groupFilter, startEnd.Start, startEnd.End);
            List<ConsoleEvent> initialized = reportServiceBase.initialized;
            List<ConsoleEvent> answered = reportServiceBase.answered;
            List<ConsoleEvent> ended = reportServiceBase.ended;
            List<ConsoleEvent> established = reportServiceBase.established;
            List<ConsoleEvent> ringing = reportServiceBase.ringing;
            int countCallsOnSameHour = 0;
            int maxSimultaneousCalls = 0;
            string maxSimultaneousCallsDate = "";
            string dateHour;

            // Same empty-range result as the web version, built from a ConsoleEvent whose
            // StartTime is the range start.
            if (initialized.Count <= 0)
            {
                log.Debug("NOT GOOD CHECK FILTER DATE");
                ConsoleEvent cc = new ConsoleEvent { StartTime = startEnd.Start };
                return Tuple.Create(ReportHelper.CallDateBaseOnGranularity(ReportHelper.Granularity.Hour, cc), 0);
            }
            else
            {
                string hourConsoleEvent = ReportHelper.CallDateBaseOnGranularity(ReportHelper.Granularity.Hour, initialized.First());
                List<int> callIdProcessed = new List<int>();
                foreach (ConsoleEvent ce in initialized.Where(c => !callIdProcessed.Contains(c.CallId)))
                {
                    dateHour = ReportHelper.CallDateBaseOnGranularity(ReportHelper.Granularity.Hour, ce);
                    if (!dateHour.Equals(hourConsoleEvent))
                    {
                        if (countCallsOnSameHour > maxSimultaneousCalls)
                        {
                            maxSimultaneousCalls = countCallsOnSameHour;
                            maxSimultaneousCallsDate = hourConsoleEvent;
                        }
                        countCallsOnSameHour = 0;
                        hourConsoleEvent = dateHour;
                    }
                    ConsoleEvent answeredExtended = answered.Find(c => c.CallId == ce.CallId && c.MonitoredNumber == ce.MonitoredNumber);
                    ConsoleEvent establishedExtended = established.Find(c => c.CallId == ce.CallId && c.MonitoredNumber == ce.MonitoredNumber);
                    ConsoleEvent ringingExtended = ringing.Find(c => c.CallId == ce.CallId && c.MonitoredNumber == ce.MonitoredNumber);
                    ConsoleEvent endedExtended = ended.Find(c => c.CallId == ce.CallId && c.MonitoredNumber == ce.MonitoredNumber);
                    if (answeredExtended != null && establishedExtended != null && endedExtended != null)
                    {
                        ReportCallByOperator call = new ReportCallByOperator();
                        ReportHelper.CalculateStatus(ringingExtended, answeredExtended, call, endedExtended, ce);
                        if (CallDirection.Incoming.ToString().Equals(call.Direction))
                            countCallsOnSameHour++;
                    }
                    // Recorded for every processed event, counted or not, so duplicates of an
                    // incomplete call are also skipped.
                    callIdProcessed.Add(ce.CallId);
                }
                // Closes the last hour bucket, which the loop itself never compares.
                if (countCallsOnSameHour > maxSimultaneousCalls)
                {
                    maxSimultaneousCalls = countCallsOnSameHour;
                    maxSimultaneousCallsDate = hourConsoleEvent;
                }
                return Tuple.Create(maxSimultaneousCallsDate, maxSimultaneousCalls);
            }
        }
    }
}
