/*
 * Both methods add abandoned-call rows to a shared ReportAbandonedCall. Each walks the
 * "initialized" events and skips any call id already in the shared processed list, adding each new
 * id to that list. It then matches the call's other lifecycle events by call id plus monitored
 * number or operator id. A call is reported when it ended unanswered and the gap before its end
 * exceeds half a second. The desktop path needs an established event and skips outgoing calls,
 * while the web path needs in-progress and alerting events without a talking event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using ValraNix.API.Services;

namespace ValraNix.API.Procesors.Report
{
    public class AbandonedProcessor
    {
        public static void ProcessAbandoned(List<ConsoleEvent> initialized, List<long> callIdProcessedList, List<ConsoleEvent> answered, List<ConsoleEvent> established, List<ConsoleEvent> ringing, List<ConsoleEvent> ended, ReportAbandonedCall finalReport)
        {
            // Where is evaluated lazily, so ids added inside this loop are seen by Contains, and
            // only the first initialized event per call id is handled.
            foreach (var c in initialized.Where(c => !callIdProcessedList.Contains(c.CallId)))
            {
                // The id is marked before the abandonment test, so it stays processed even when no
                // row is produced or the call is skipped below.
                callIdProcessedList.Add(c.CallId);
                // Find returns the first match or null, and every later test depends on which of
                // these four came back null.
                ConsoleEvent answeredEvent = answered.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                ConsoleEvent establishedEvent = established.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                ConsoleEvent ringingEvent = ringing.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                ConsoleEvent endedEvent = ended.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                // Abandoned here means the call was established and ended but has no answered
                // event.
                if (answeredEvent == null && endedEvent != null && establishedEvent != null)
                {
                    ReportCallByOperator report = new ReportCallByOperator();
                    ReportHelper.CalculateStatus(ringingEvent, answeredEvent, report, endedEvent, c);// llena los datos del reporte de acuerdo a la metrica que se midio
                    // Outgoing calls are dropped only after CalculateStatus has filled Direction,
                    // which is why the report object is built first.
                    if ("Outgoing".Equals(report.Direction))
                        continue;

                    Operator operatorAsoc = OperatorModel.GetInstance().GetOperator(establishedEvent.OperatorId);

                    DateTime end = endedEvent.StartTime;
                    // Example: established at 10:00:00.0 and ended at 10:00:03.2 gives 3.2
                    // seconds, while a 0.4 second gap is dropped below.
                    TimeSpan time = end.Subtract(establishedEvent.StartTime);
                    double dif = time.TotalSeconds;

                    // The test is strict, so a gap of exactly 0.5 seconds, or a negative one, adds
                    // no row.
                    if (dif > 0.5)
                    {
                        finalReport.AbandonedCalls.Add(new AbandonedCall
                        {
                            StartDate = c.StartTime,
                            CalledNumber = establishedEvent.CalledNumber ?? "Unavailable",
                            CallANI = establishedEvent.CallingNumber ?? c.RemoteNumber ?? "unavailable",
                            OperatorName = operatorAsoc.firstName + " " + operatorAsoc.lastName,
                            CallAbandonedTime = endedEvent.StartTime,
                            CallTimeToAbandonAvg = dif
                        });
                    }
                }
            }
        }

        public static void ProcessAbandonedWeb(List<ConsoleEventWeb> initialized, List<long> callIdProcessedList, List<ConsoleEventWeb> inProgress, List<ConsoleEventWeb> alerting, List<ConsoleEventWeb> talking, List<ConsoleEventWeb> ended, ReportAbandonedCall finalReport)
        {
            // This loop shares the same processed list but keys it by CiscoCallId rather than
            // CallId.
            foreach (var c in initialized.Where(c => !callIdProcessedList.Contains(c.CiscoCallId)))
            {
                callIdProcessedList.Add(c.CiscoCallId);
                ConsoleEventWeb inProgressEvent = inProgress.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                ConsoleEventWeb alertingEvent = alerting.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                ConsoleEventWeb talkingEvent = talking.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                ConsoleEventWeb endedEvent = ended.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                if (inProgressEvent != null)
                {
                    // A call that alerted, was talked and ended was picked up, so it is not
                    // abandoned.
                    if (alertingEvent != null && talkingEvent != null && endedEvent != null)
                        continue;
                    // Past the check above, reaching this block means alerting and ended exist
                    // with no talking event.
                    if (alertingEvent != null && endedEvent != null)
                    {
                        ReportCallByOperator report = new ReportCallByOperator();
                        Operator operatorAsoc = OperatorModel.GetInstance().GetOperator(c.OperatorId);

                        DateTime end = endedEvent.Start;
                        // Here the gap runs from alerting to end, not from an established event as
                        // in the desktop path.
                        TimeSpan time = end.Subtract(alertingEvent.Start);
                        double dif = time.TotalSeconds;

                        if (dif > 0.5)
                        {
                            // Unlike the desktop path, this row carries the call id and takes both
                            // numbers from the in-progress event.
                            finalReport.AbandonedCalls.Add(new AbandonedCall
                            {
                                StartDate = c.Start,
                                CalledNumber = inProgressEvent.CalledAddress ?? "Unavailable",
                                CallANI = inProgressEvent.CallingAddress ?? "unavailable",
                                OperatorName = operatorAsoc.firstName + " " + operatorAsoc.lastName,
                                CallAbandonedTime = endedEvent.Start,
                                CallTimeToAbandonAvg = dif,
                                Id = inProgressEvent.CiscoCallId
                            });
                        }
                    }
                }
            }
        }
    }
}
