/*
 * Builds per-operator call report rows from lists of console events and appends each row to the
 * list the caller passes in. Both methods follow the same path: walk the active events, drop any
 * whose operator OperatorModel does not return, match each active event to its companion events,
 * then add a row or skip. The ConsoleEvent version can fall back to command-ended events and a
 * MongoDB query for finished events, and it leaves the row's status to
 * ReportHelper.CalculateStatus. The web version sets direction and duration itself. Both methods
 * change the active list they are given.
 */
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using ValraNix.API.Services;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValraNix.API.Procesors.Report
{
    public class CallsByOperatorProcessor
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static void ProcessCallsByOperator(ReportServiceBase reportServiceBase, DateTime end, List<ConsoleEvent> active, List<ConsoleEvent> established,
                                List<ConsoleEvent> talking, List<ConsoleEvent> ringing, List<ConsoleEvent> ended, List<ReportCallByOperator> callByOperators, List<ConsoleEvent> endedByCmd, MongoContext mongo)
        {
            // The finished events are fetched once, before the loop, so each active call searches
            // them in memory instead of issuing its own query.
            var filter = reportServiceBase.baseFilter & Builders<ConsoleEvent>.Filter.Eq("StatusText", "Finished");
            var finishedCalls = mongo.ConsoleEvent.Find(filter).ToList();
            for (var i = 0; i < active.Count; i++)
            {
                ConsoleEvent activeCall = active[i];
                var @operator = OperatorModel.GetInstance().GetOperator(activeCall.OperatorId);
                var callByOperator = new ReportCallByOperator();
                if (@operator != null)
                {
                    callByOperator.Operator = @operator.firstName + " " + @operator.lastName;
                    callByOperator.OperatorId = activeCall.OperatorId;
                }
                else
                {
                    // This removes every active event for the unknown operator. Earlier events for
                    // that operator were already removed on an earlier pass, so only index i and
                    // later ones go. Decrementing i makes the loop revisit index i, which now
                    // holds the next unchecked event. With active [A op5, B op9, C op5] and op5
                    // unknown, A and C are removed, i becomes -1 and then 0, and B is processed
                    // next.
                    active.RemoveAll(c => c.OperatorId == activeCall.OperatorId);
                    i--;
                    continue;
                }

                // A companion event must match on CallId, MonitoredNumber and OperatorId. Find
                // returns the first such event, or null if there is none.
                ConsoleEvent established_evt = established.Find(c => c.CallId == activeCall.CallId && c.MonitoredNumber == activeCall.MonitoredNumber && c.OperatorId == activeCall.OperatorId);
                ConsoleEvent talking_evt = talking.Find(c => c.CallId == activeCall.CallId && c.MonitoredNumber == activeCall.MonitoredNumber && c.OperatorId == activeCall.OperatorId);
                ConsoleEvent ringing_evt = ringing.Find(c => c.CallId == activeCall.CallId && c.MonitoredNumber == activeCall.MonitoredNumber && c.OperatorId == activeCall.OperatorId);
                ConsoleEvent ended_evt = ended.Find(c => c.CallId == activeCall.CallId && c.MonitoredNumber == activeCall.MonitoredNumber && c.OperatorId == activeCall.OperatorId);
                callByOperator.StartAtTime = activeCall.StartTime;
                // The remote number comes from the active event first, then from the established
                // event, and is "Unknown" only when both are empty.
                callByOperator.RemoteInfo = String.IsNullOrEmpty(activeCall.RemoteNumber) ? (established_evt != null && !String.IsNullOrEmpty(established_evt.RemoteNumber) ? established_evt.RemoteNumber : "Unknown") : activeCall.RemoteNumber;
                if (established_evt != null && ended_evt != null)
                {
                    ReportHelper.CalculateStatus(ringing_evt, talking_evt, callByOperator, ended_evt, activeCall);
                    callByOperators.Add(callByOperator);
                    continue;
                }
                else if (established_evt == null)
                {
                    continue;
                }
                // This fallback matches on CallId and a later StartTime only. It ignores operator
                // and monitored number, so any later command-ended event for the call qualifies.
                ended_evt = endedByCmd.Find(c => c.CallId == activeCall.CallId && c.StartTime > activeCall.StartTime);
                if (ended_evt != null)
                {
                    ReportHelper.CalculateStatus(ringing_evt, talking_evt, callByOperator, ended_evt, activeCall);
                    callByOperators.Add(callByOperator);
                    continue;
                }
                else if (finishedCalls == null)
                {
                    continue;
                }

                // This is the last resort: a finished event with the same CallId. If none exists,
                // the call is dropped from the report.
                var endEvent = finishedCalls.Find(c => c.CallId == established_evt.CallId);
                if (endEvent == null)
                {
                    continue;
                }
                ReportHelper.CalculateStatus(ringing_evt, talking_evt, callByOperator, endEvent, activeCall);
                callByOperators.Add(callByOperator);
            }
        }

        /// <summary>
        /// This method pairs web events on CiscoCallId, OperatorId and CiscoConnectionId instead of
        /// CallId and MonitoredNumber.
        /// </summary>
        public static void ProcessCallsByOperatorWeb(List<ConsoleEventWeb> active,
                                List<ConsoleEventWeb> talking, List<ConsoleEventWeb> ringing, List<ConsoleEventWeb> ended, List<ReportCallByOperator> callByOperators)
        {
            log.Debug("ProcessCallsByOperatorWeb: " + active.Count + " active calls");
            for (var i = 0; i < active.Count; i++)
            {
                ConsoleEventWeb activeCall = active[i];
                var @operator = OperatorModel.GetInstance().GetOperator(activeCall.OperatorId);
                var callByOperator = new ReportCallByOperator();
                if (@operator != null)
                {
                    callByOperator.Operator = @operator.firstName + " " + @operator.lastName;
                    callByOperator.OperatorId = activeCall.OperatorId;
                }
                else
                {
                    active.RemoveAll(c => c.OperatorId == activeCall.OperatorId);
                    i--;
                    continue;
                }

                ConsoleEventWeb talking_evt = talking.Find(c => c.CiscoCallId == activeCall.CiscoCallId && c.OperatorId == activeCall.OperatorId && c.CiscoConnectionId == activeCall.CiscoConnectionId);
                ConsoleEventWeb ended_evt = ended.Find(c => c.CiscoCallId == activeCall.CiscoCallId && c.OperatorId == activeCall.OperatorId && c.CiscoConnectionId == activeCall.CiscoConnectionId);
                ConsoleEventWeb ringing_evt = ringing.Find(c => c.CiscoCallId == activeCall.CiscoCallId && c.OperatorId == activeCall.OperatorId && c.CiscoConnectionId == activeCall.CiscoConnectionId);
                // Without a ringing event the call produces no row, even if talking and ended
                // events exist.
                if (ringing_evt == null)
                {
                    continue;
                }

                callByOperator.StartAtTime = activeCall.Start;
                callByOperator.RemoteInfo = activeCall.CallingAddress;
                if (talking_evt != null && ended_evt != null)
                {
                    // Any direction other than INCOMING or OUTGOING leaves Direction unset on the
                    // row.
                    if (activeCall.Direction == ConnectionDirection.INCOMING)
                    {
                        callByOperator.Direction = "Incoming";
                    }
                    else if (activeCall.Direction == ConnectionDirection.OUTGOING)
                    {
                        callByOperator.Direction = "Outgoing";
                    }
                    // Duration is in seconds from the active start to the ended start. An ended
                    // event 150 s after the active start gives 150.
                    callByOperator.Duration = ended_evt.Start.Subtract(activeCall.Start).TotalSeconds;
                    callByOperators.Add(callByOperator);
                    continue;
                }
                else if (talking_evt != null)
                {
                    continue;
                }
                // Only calls that rang but never talked reach this point, including ones that have
                // an ended event. They are reported as Ringing with zero duration.
                callByOperator.Direction = "Ringing";
                callByOperator.Duration = 0;
                callByOperators.Add(callByOperator);
            }
        }
    }
}
