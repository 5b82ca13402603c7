/*
 * Builds the rows of an answered-versus-abandoned performance report by walking call-start events
 * and sorting each call into a time bucket chosen by the requested granularity. Per-bucket
 * counters (answered and abandoned counts, summed and maximum wait times, summed and maximum talk
 * times) grow until the bucket key changes; then ReportHelper.FillReportOverall receives them and
 * they are set back to their starting values. Two variants share this flow: one matches console
 * events by call id and monitored number, the other matches web events by the web call id and
 * operator id. Both add to the caller's processed-id list and report list, and return the last
 * bucket key.
 */
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraNix.API.Procesors.Report
{
    /// <summary>
    /// Stateless holder of the two static report passes; all state lives in the arguments passed in
    /// and the local counters.
    /// </summary>
    public class PerformanceProcessor
    {

        /// <summary>
        /// Fills finalReport from initialized events, matching answer, established, ringing and end
        /// events for the same call id and monitored number. callIdProcessedList is both read and
        /// extended, so a call id already in it, from this or an earlier call, is skipped.
        /// callGranularityBefore is the key of the bucket in progress. abandonedAfter is parsed
        /// with int.Parse once per abandoned call, so a value that is not an integer throws only
        /// when such a call is met.
        /// </summary>
        public static string ProcessPerformance(DateTime start, DateTime endTime, ReportHelper.Granularity granularity, List<ConsoleEvent> initialized, List<int> callIdProcessedList, string callGranularityBefore, List<ReportOverallAnsweredVsAbandoned> finalReport, List<ConsoleEvent> answered, List<ConsoleEvent> established, List<ConsoleEvent> ringing, List<ConsoleEvent> ended, string abandonedAfter)
        {
            string callGranularity;
            TimeSpan durationOfEvent;

            // Bucket counters; counts are per bucket, and times are in seconds taken from
            // TimeSpan.TotalSeconds.
            int answeredCalls;
            int abandonedCalls;
            int abandonedAfterLimit;
            double totalDurationTime;
            double totalWaitTimeBeforeAnswered;
            double totalWaitTimeBeforeAbandoned;
            double maxWaitTimeBeforeAnswered;
            double maxWaitTimeBeforeAbandoned;
            double maxDurationTime;
            
            // Out parameters must be assigned before use, so the helper sets each counter's
            // starting value here and again at every bucket change.
            ReportHelper.InitializeCountersForPerformanceReport(out answeredCalls,
                                                                out abandonedCalls,
                                                                out abandonedAfterLimit,
                                                                out totalDurationTime,
                                                                out totalWaitTimeBeforeAbandoned,
                                                                out totalWaitTimeBeforeAnswered,
                                                                out maxWaitTimeBeforeAbandoned,
                                                                out maxWaitTimeBeforeAnswered,
                                                                out maxDurationTime);


            // The Where filter is lazy and sees ids added inside the loop. If initialized holds
            // two events with call id 7, only the first is processed; when the second is reached,
            // 7 is already in the list and the event is skipped.
            foreach (var init in initialized.Where(c => !callIdProcessedList.Contains(c.CallId)))
            {
                callIdProcessedList.Add(init.CallId);

                // Bucket key for this call, derived from the event and the granularity by the
                // helper.
                callGranularity = ReportHelper.CallDateBaseOnGranularity(granularity, init);

                // A bucket is closed whenever the key differs from the previous one, so rows come
                // out in the order keys appear in initialized. Keys that return after a different
                // key produce a further row for the same key. On the first event, if the passed-in
                // key differs, the counters are handed over at their starting values under that
                // passed-in key.
                if (!callGranularity.Equals(callGranularityBefore))
                {
                    ReportHelper.FillReportOverall(start,
                                                   endTime,
                                                   callGranularityBefore,
                                                   maxWaitTimeBeforeAbandoned,
                                                   totalWaitTimeBeforeAbandoned,
                                                   abandonedCalls,
                                                   abandonedAfterLimit,
                                                   answeredCalls,
                                                   maxWaitTimeBeforeAnswered,
                                                   maxDurationTime,
                                                   totalDurationTime,
                                                   totalWaitTimeBeforeAnswered,
                                                   finalReport);

                    // Starts the new bucket from fresh counters so no totals or maxima carry over
                    // from the previous one.
                    ReportHelper.InitializeCountersForPerformanceReport(out answeredCalls,
                                                                        out abandonedCalls,
                                                                        out abandonedAfterLimit,
                                                                        out totalDurationTime,
                                                                        out totalWaitTimeBeforeAbandoned,
                                                                        out totalWaitTimeBeforeAnswered,
                                                                        out maxWaitTimeBeforeAbandoned,
                                                                        out maxWaitTimeBeforeAnswered,
                                                                        out maxDurationTime);

                    // Remembered so later events with the same key keep adding to this bucket, and
                    // so the final flush and return value use it.
                    callGranularityBefore = callGranularity;
                }
                

                // List.Find returns the first matching event or null. Each lookup requires both
                // call id and monitored number to match, so events for the same call on another
                // monitored number are ignored.
                ConsoleEvent answer = answered.Find(c => c.CallId == init.CallId && c.MonitoredNumber == init.MonitoredNumber);

                ConsoleEvent establishedEvent = established.Find(c => c.CallId == init.CallId && c.MonitoredNumber == init.MonitoredNumber);

                ConsoleEvent ringingEvent = ringing.Find(c => c.CallId == init.CallId && c.MonitoredNumber == init.MonitoredNumber);

                ConsoleEvent end = ended.Find(c => c.CallId == init.CallId && c.MonitoredNumber == init.MonitoredNumber);

                // A call counts as answered only with an answer, an established and an end event,
                // and only if CalculateStatus marks it Incoming. A call missing an end or
                // established event is counted nowhere.
                if (answer != null)
                {
                    if (establishedEvent != null)
                    {
                        if (end != null)
                        {
                            var processedReport = new ReportCallByOperator();

                            // ringingEvent may be null here; the status object fills in Direction
                            // and Duration used below.
                            ReportHelper.CalculateStatus(ringingEvent, answer, processedReport, end, init);

                            if ("Incoming".Equals(processedReport.Direction))
                            {
                                answeredCalls++;

                                // Talk time under half a second is left out of the total but the
                                // call still counts. A 0.4 s call raises answeredCalls by one and
                                // adds nothing to totalDurationTime.
                                if (processedReport.Duration > 0.5) totalDurationTime += processedReport.Duration;
                                
                                DateTime callStart = answer.StartTime;

                                // Wait before answer is the answer time minus the start time. For
                                // example, a start at 10:00:00 and an answer at 10:00:12 give 12
                                // seconds.
                                durationOfEvent = callStart.Subtract(init.StartTime);

                                double waitBeforeAnswer = durationOfEvent.TotalSeconds;

                                if (waitBeforeAnswer > 0.5)
                                {
                                    totalWaitTimeBeforeAnswered += waitBeforeAnswer;
                                }


                                // The maximum talk time is measured here from answer to end, which
                                // is separate from the Duration value from CalculateStatus that
                                // feeds the total.
                                callStart = end.StartTime;
                                durationOfEvent = callStart.Subtract(answer.StartTime);

                                // Keeps the largest answer-to-end span seen in the current bucket;
                                // the span is recomputed inside before it is stored.
                                if (durationOfEvent.TotalSeconds > maxDurationTime)
                                {
                                    callStart = end.StartTime;

                                    durationOfEvent = callStart.Subtract(answer.StartTime);

                                    maxDurationTime = durationOfEvent.TotalSeconds;
                                }
                                callStart = answer.StartTime;

                                durationOfEvent = callStart.Subtract(init.StartTime);

                                // Keeps the largest start-to-answer wait in the bucket. Unlike the
                                // total, waits under half a second can still set this maximum.
                                if (durationOfEvent.TotalSeconds > maxWaitTimeBeforeAnswered)
                                {
                                    callStart = answer.StartTime;

                                    durationOfEvent = callStart.Subtract(init.StartTime);

                                    maxWaitTimeBeforeAnswered = durationOfEvent.TotalSeconds;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without an answer, a call counts as abandoned only when both an end event
                    // and an established event exist; no direction is checked on this path.
                    if (end != null)
                    {
                        if (establishedEvent != null)
                        {
                            // Time until abandonment runs from the start event to the end event.
                            abandonedCalls++;

                            DateTime callStart = end.StartTime;

                            durationOfEvent = callStart.Subtract(init.StartTime);

                            double waitBeforeAbandon = durationOfEvent.TotalSeconds;

                            // As with answered calls, waits of half a second or less raise the
                            // count but not the summed wait.
                            if (waitBeforeAbandon > 0.5)
                            {
                                totalWaitTimeBeforeAbandoned += waitBeforeAbandon;
                            }

                            callStart = end.StartTime;
                            durationOfEvent = callStart.Subtract(init.StartTime);

                            // The comparison is strict. With abandonedAfter "30", a 45 s wait is
                            // counted as over the limit, and a wait of exactly 30 s is not.
                            if (durationOfEvent.TotalSeconds > int.Parse(abandonedAfter))
                            {
                                abandonedAfterLimit++;
                            }

                            callStart = end.StartTime;

                            durationOfEvent = callStart.Subtract(init.StartTime);

                            // Tracks the longest start-to-end wait among abandoned calls in the
                            // bucket.
                            if (durationOfEvent.TotalSeconds > maxWaitTimeBeforeAbandoned)
                            {
                                callStart = end.StartTime;

                                durationOfEvent = callStart.Subtract(init.StartTime);

                                maxWaitTimeBeforeAbandoned = durationOfEvent.TotalSeconds;
                            }
                        }
                    }
                }
            }


            // Flushes the last open bucket. This runs even when no event was processed, passing
            // the starting counters under the incoming key.
            ReportHelper.FillReportOverall(start,
                                           endTime,
                                           callGranularityBefore,
                                           maxWaitTimeBeforeAbandoned,
                                           totalWaitTimeBeforeAbandoned,
                                           abandonedCalls,
                                           abandonedAfterLimit,
                                           answeredCalls,
                                           maxWaitTimeBeforeAnswered,
                                           maxDurationTime,
                                           totalDurationTime,
                                           totalWaitTimeBeforeAnswered,
                                           finalReport);


            // Returns the key of the bucket flushed last.
            return callGranularityBefore;
        }

        /// <summary>
        /// Same bucketing pass for web events, matched by the web call id and operator id. It has
        /// no established or ringing lists, so the answered and abandoned rules are looser than in
        /// the console variant.
        /// </summary>
        public static string ProcessPerformanceWeb(DateTime start, DateTime endTime, ReportHelper.Granularity granularity, List<ConsoleEventWeb> initialized, List<int> callIdProcessedList, string callGranularityBefore, List<ReportOverallAnsweredVsAbandoned> finalReport, List<ConsoleEventWeb> answered, List<ConsoleEventWeb> ended, string abandonedAfter)
        {
            string callGranularity;
            TimeSpan durationOfEvent;

            int answeredCalls;
            int abandonedCalls;
            int abandonedAfterLimit;
            double totalDurationTime;
            double totalWaitTimeBeforeAnswered;
            double totalWaitTimeBeforeAbandoned;
            double maxWaitTimeBeforeAnswered;
            double maxWaitTimeBeforeAbandoned;
            double maxDurationTime;

            ReportHelper.InitializeCountersForPerformanceReport(out answeredCalls,
                                                                out abandonedCalls,
                                                                out abandonedAfterLimit,
                                                                out totalDurationTime,
                                                                out totalWaitTimeBeforeAbandoned,
                                                                out totalWaitTimeBeforeAnswered,
                                                                out maxWaitTimeBeforeAbandoned,
                                                                out maxWaitTimeBeforeAnswered,
                                                                out maxDurationTime);


            // As in the console variant, the lazily evaluated filter means only the first
            // initialized event per web call id is handled.
            foreach (var init in initialized.Where(c => !callIdProcessedList.Contains(c.CiscoCallId)))
            {
                callIdProcessedList.Add(init.CiscoCallId);

                // Bucket key comes from the web-specific helper; the flush and reset that follow
                // match the console variant.
                callGranularity = ReportHelper.CallDateBaseOnGranularityWeb(granularity, init);

                if (!callGranularity.Equals(callGranularityBefore))
                {
                    ReportHelper.FillReportOverall(start,
                                                   endTime,
                                                   callGranularityBefore,
                                                   maxWaitTimeBeforeAbandoned,
                                                   totalWaitTimeBeforeAbandoned,
                                                   abandonedCalls,
                                                   abandonedAfterLimit,
                                                   answeredCalls,
                                                   maxWaitTimeBeforeAnswered,
                                                   maxDurationTime,
                                                   totalDurationTime,
                                                   totalWaitTimeBeforeAnswered,
                                                   finalReport);

                    ReportHelper.InitializeCountersForPerformanceReport(out answeredCalls,
                                                                        out abandonedCalls,
                                                                        out abandonedAfterLimit,
                                                                        out totalDurationTime,
                                                                        out totalWaitTimeBeforeAbandoned,
                                                                        out totalWaitTimeBeforeAnswered,
                                                                        out maxWaitTimeBeforeAbandoned,
                                                                        out maxWaitTimeBeforeAnswered,
                                                                        out maxDurationTime);

                    callGranularityBefore = callGranularity;
                }

                

                // Both lookups take the first event with the same web call id and operator id, or
                // null.
                ConsoleEventWeb answer = answered.Find(c => c.CiscoCallId == init.CiscoCallId && c.OperatorId == init.OperatorId);

                ConsoleEventWeb end = ended.Find(c => c.CiscoCallId == init.CiscoCallId && c.OperatorId == init.OperatorId);

                // Answered here needs an answer and an end event, and the start event's own
                // Direction must be INCOMING. An answered call with no end event is counted
                // nowhere.
                if (answer != null)
                {
                    if (end != null)
                    {
                        if (ConnectionDirection.INCOMING.Equals(init.Direction))
                        {
                            answeredCalls++;

                            // The total duration in this variant is start-to-end, so it includes
                            // the time spent waiting.
                            DateTime callStart = end.Start;

                            durationOfEvent = callStart.Subtract(init.Start);

                            double duration = durationOfEvent.TotalSeconds;

                            // Only spans longer than half a second are summed.
                            if (duration > 0.5) totalDurationTime += duration;

                            callStart = answer.Start;

                            durationOfEvent = callStart.Subtract(init.Start);

                            double waitBeforeAnswer = durationOfEvent.TotalSeconds;

                            if (waitBeforeAnswer > 0.5)
                            {
                                totalWaitTimeBeforeAnswered += waitBeforeAnswer;
                            }

                            // The maximum duration, unlike the total, is measured from answer to
                            // end. A call started at 0 s, answered at 10 s and ended at 70 s adds
                            // 70 to the total and offers 60 as the maximum.
                            callStart = end.Start;

                            durationOfEvent = callStart.Subtract(answer.Start);

                            if (durationOfEvent.TotalSeconds > maxDurationTime)
                            {
                                callStart = end.Start;

                                durationOfEvent = callStart.Subtract(answer.Start);

                                maxDurationTime = durationOfEvent.TotalSeconds;
                            }

                            callStart = answer.Start;

                            durationOfEvent = callStart.Subtract(init.Start);

                            if (durationOfEvent.TotalSeconds > maxWaitTimeBeforeAnswered)
                            {
                                callStart = answer.Start;

                                durationOfEvent = callStart.Subtract(init.Start);

                                maxWaitTimeBeforeAnswered = durationOfEvent.TotalSeconds;
                            }
                        }
                    }
                }
                else 
                {
                    // Any unanswered call with an end event counts as abandoned, whatever its
                    // direction.
                    if (end != null)
                    {
                        abandonedCalls++;

                        DateTime callStart = end.Start;

                        durationOfEvent = callStart.Subtract(init.Start);

                        double waitBeforeAbandon = durationOfEvent.TotalSeconds;

                        if (waitBeforeAbandon > 0.5)
                        {
                            totalWaitTimeBeforeAbandoned += waitBeforeAbandon;
                        }

                        callStart = end.Start;
                        durationOfEvent = callStart.Subtract(init.Start);

                        // The limit is parsed on each abandoned call, and the comparison is
                        // strictly greater than.
                        if (durationOfEvent.TotalSeconds > int.Parse(abandonedAfter))
                        {
                            abandonedAfterLimit++;
                        }

                        callStart = end.Start;

                        durationOfEvent = callStart.Subtract(init.Start);

                        if (durationOfEvent.TotalSeconds > maxWaitTimeBeforeAbandoned)
                        {
                            callStart = end.Start;

                            durationOfEvent = callStart.Subtract(init.Start);

                            maxWaitTimeBeforeAbandoned = durationOfEvent.TotalSeconds;
                        }
                    }
                }

                
            }


            // Final flush of the open bucket, made even if initialized was empty or fully filtered
            // out.
            ReportHelper.FillReportOverall(start,
                                           endTime,
                                           callGranularityBefore,
                                           maxWaitTimeBeforeAbandoned,
                                           totalWaitTimeBeforeAbandoned,
                                           abandonedCalls,
                                           abandonedAfterLimit,
                                           answeredCalls,
                                           maxWaitTimeBeforeAnswered,
                                           maxDurationTime,
                                           totalDurationTime,
                                           totalWaitTimeBeforeAnswered,
                                           finalReport);


            // Returns the key last used, which is the one the final flush was written under.
            return callGranularityBefore;
        }
    }
}
