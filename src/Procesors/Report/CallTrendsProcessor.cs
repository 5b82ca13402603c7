/*
 * Turns console call events into call-trend figures grouped by time bucket. ProcessCallTrends
 * walks the initialized events held by a ReportServiceBase and keeps call, hold, transfer and
 * consult-transfer totals in caller-owned ref counters. Each time the bucket key changes, it
 * appends one NumberOfCallsByTime element to finalReport. ProcessCallTrendsWeb walks web events
 * and returns one CallTypeInGranularity entry per call, hold, consult, park or transfer;
 * ProcessCallTrends takes that same type as callsProcessedDueWeb to mark consult calls. Both
 * methods add each handled call id to the caller's callIdProcessedList, so a list shared between
 * calls keeps an id from being handled twice.
 */
using System;
using System.Collections.Generic;
using valranix.Entities.Reporting;
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Services;
using System.Linq;
using Console = System.Console;

namespace ValraNix.API.Procesors.Report
{
    public class CallTrendsProcessor
    {
        /// <summary>
        /// Returns the bucket key of the last call seen. The counters for that last bucket stay in
        /// the ref parameters and are not added to finalReport here, so the caller receives an open
        /// bucket together with its totals.
        /// </summary>
        public static string ProcessCallTrends(ReportServiceBase reportServiceBase, string tenantId,
            ReportHelper.Granularity granularity, string operatorFilter, string groupFilter,
            List<int> callIdProcessedList,
            string callGranularityBefore, DateTime start_, DateTime end_,
            List<NumberOfCallsByTime> finalReport,
            List<ConsoleEvent> transferredByTransferResult, List<ConsoleEvent> transferredByTermConnSelectChanged,
            List<ConsoleEvent> hold, List<ConsoleEvent> consultTransferred, ref int amountOfCalls,
            ref int amountOfHold, ref int amountOfTransferred, ref int amountOfConsultTransferred,
            List<CallTypeInGranularity> callsProcessedDueWeb)
        {
            var initialized = reportServiceBase.initialized;
            var ringing = reportServiceBase.ringing;
            var established = reportServiceBase.established;
            var answered = reportServiceBase.answered;
            var ended = reportServiceBase.ended;

            foreach (var call in initialized)
            {
                // Several initialized events can share one call id, one per monitored number. Only
                // the first of them is handled; later ones are skipped because the id was added to
                // the list below.
                if (callIdProcessedList.Contains(call.CallId))
                {
                    continue;
                }
                bool consultCall = false;
                if (ReportHelper.CallAlreadyProcessedByWeb(callsProcessedDueWeb, call.CallId))
                {
                    consultCall = true;
                }

                // Holds the numbers from every initialized entry of this call, so transfer events
                // on any leg are counted. The other lookups below match only the first entry's
                // MonitoredNumber.
                List<string> monitoredNumbers = initialized.FindAll(c => c.CallId == call.CallId)
                    .Select(c => c.MonitoredNumber).ToList();
                var callGranularity = ReportHelper.CallDateBaseOnGranularity(granularity, call);
                callIdProcessedList.Add(call.CallId);

                // A new bucket closes the previous one: an element is built from the counters
                // gathered so far and the counters restart at zero. For example, with hourly
                // buckets, two counted calls at 10:10 and 10:40 followed by one at 11:05 emit a
                // 10:00 element with 2 calls when the 11:05 call arrives. The first call also
                // emits an element if its key differs from the value the caller passed in.
                if (!callGranularity.Equals(callGranularityBefore))
                {
                    NumberOfCallsByTime item = ReportHelper.GenerateCallTrendsReportElement(reportServiceBase,
                        granularity, start_, end_, callGranularityBefore, tenantId, operatorFilter, groupFilter,
                        amountOfCalls, amountOfHold, amountOfTransferred, amountOfConsultTransferred);

                    finalReport.Add(item);

                    amountOfCalls = 0;
                    amountOfHold = 0;
                    amountOfTransferred = 0;
                    amountOfConsultTransferred = 0;

                    callGranularityBefore = callGranularity;
                }

                ConsoleEvent establishCall =
                    established.Find(c => c.CallId == call.CallId && c.MonitoredNumber == call.MonitoredNumber);

                // A call with no established event for this number still marks its id as processed
                // and can close a bucket, but it adds nothing to any counter.
                if (establishCall != null)
                {
                    ConsoleEvent ringCall = ringing.Find(c => c.CallId == call.CallId && c.MonitoredNumber == call.MonitoredNumber);

                    List<ConsoleEvent> consultTransferredList = consultTransferred.FindAll(c =>
                        c.CallId == call.CallId );

                    ConsoleEvent end =
                        ended.Find(c => c.CallId == call.CallId && c.MonitoredNumber == call.MonitoredNumber);
                    
                    ConsoleEvent answer =
                        answered.Find(c => c.CallId == call.CallId && c.MonitoredNumber == call.MonitoredNumber);

                    List<ConsoleEvent> holdList =
                        hold.FindAll(c => c.CallId == call.CallId && c.MonitoredNumber == call.MonitoredNumber);

                    List<ConsoleEvent> transferredByTransferResultList = transferredByTransferResult.FindAll(c =>
                        c.CallId == call.CallId && monitoredNumbers.Contains(c.MonitoredNumber));

                    List<ConsoleEvent> transferredByTermConnSelectChangedList =
                        transferredByTermConnSelectChanged.FindAll(c =>
                            c.CallId == call.CallId && monitoredNumbers.Contains(c.MonitoredNumber));

                    // Calls the web data already marked are not added to amountOfCalls, and their
                    // holds are not counted directly here. Only consult transfers are added, and
                    // the helper receives the remaining lists and the ref counters.
                    if (consultCall)
                    {
                        amountOfConsultTransferred = amountOfConsultTransferred + consultTransferredList.Count;
                        ReportHelper.AmountOfTransferred(transferredByTransferResultList, ref amountOfTransferred, consultTransferredList,
                            transferredByTermConnSelectChangedList, transferredByTermConnSelectChanged, holdList,
                            ref amountOfConsultTransferred, ref amountOfHold);
                    }
                    else
                    {
                        // The call counts once if it was answered, rang or ended, whichever of
                        // these events exist.
                        if (answer != null || ringCall != null)
                        {
                            amountOfCalls++;
                        }
                        else if (end != null)
                        {
                            amountOfCalls++;
                        }

                        if (holdList.Count > 0)
                        {
                            amountOfHold = amountOfHold + holdList.Count;
                        }

                        amountOfConsultTransferred = amountOfConsultTransferred + consultTransferredList.Count;
                        ReportHelper.AmountOfTransferred(transferredByTransferResultList, ref amountOfTransferred, consultTransferredList,
                            transferredByTermConnSelectChangedList, transferredByTermConnSelectChanged, holdList,
                            ref amountOfConsultTransferred, ref amountOfHold);
                    }
                }
            }

            // Removes consult transfers from the transfer total only when the transfer total is
            // larger. For example, 5 transferred and 2 consult-transferred leaves 3, while 2 and 5
            // leaves 2. This applies only to the counters of the open bucket, since earlier
            // buckets were already emitted.
            if (amountOfTransferred > 0)
            {
                if (amountOfTransferred > amountOfConsultTransferred)
                {
                    amountOfTransferred = amountOfTransferred - amountOfConsultTransferred;
                } //trata a diferença transferida - consultTransferida
            }
            
            return callGranularityBefore;
        }

        /// <summary>
        /// Unlike ProcessCallTrends, this method builds no counters. It returns a flat list of
        /// typed entries, each tagged with the bucket key of its call, and marks every handled
        /// CiscoCallId in callIdProcessedList.
        /// </summary>
        public static List<CallTypeInGranularity> ProcessCallTrendsWeb(string tenantId,
            ReportHelper.Granularity granularity, string operatorFilter, string groupFilter,
            List<int> callIdProcessedList, string callGranularityBefore, DateTime start_, DateTime end_,
            List<ConsoleEventWeb> initialized, List<ConsoleEventWeb> answered, List<ConsoleEventWeb> ringing,
            List<ConsoleEventWeb> transferred, List<ConsoleEventWeb> hold, List<ConsoleEventWeb> consultTransferred,
            List<ConsoleEventWeb> parked, List<ConsoleEventWeb> ended)
        {
            List<CallTypeInGranularity> finalReportWeb = new List<CallTypeInGranularity>();

            foreach (ConsoleEventWeb call in initialized)
            {
                if (callIdProcessedList.Contains(call.CiscoCallId)) continue;
                List<string> operatorIds =
                    initialized.FindAll(c => c.CiscoCallId == call.CiscoCallId).Select(c => c.OperatorId).ToList();
                var callGranularity = ReportHelper.CallDateBaseOnGranularityWeb(granularity, call);
                callIdProcessedList.Add(call.CiscoCallId);

                // Nothing is closed on a bucket change; the key simply follows the current call.
                if (!callGranularity.Equals(callGranularityBefore))
                {
                    callGranularityBefore = callGranularity;
                }

                // Every lookup below is keyed on the call id and the OperatorId of the first
                // initialized entry for the call. A list is collected wherever several events per
                // call are expected.
                List<ConsoleEventWeb> eventAnswered =
                    answered.FindAll(c => c.CiscoCallId == call.CiscoCallId && c.OperatorId == call.OperatorId);
                ConsoleEventWeb eventRinging = ringing.Find(c =>
                    c.CiscoCallId == call.CiscoCallId && c.OperatorId == call.OperatorId);
                List<ConsoleEventWeb> eventHold = hold.FindAll(c =>
                    c.CiscoCallId == call.CiscoCallId && c.OperatorId == call.OperatorId);
                List<ConsoleEventWeb> eventConsultTransferred = consultTransferred.FindAll(c =>
                    c.CiscoCallId == call.CiscoCallId && c.OperatorId == call.OperatorId);
                ConsoleEventWeb eventTransferred = transferred.Find(c =>
                    c.CiscoCallId == call.CiscoCallId && c.OperatorId == call.OperatorId);
                // Parked events are matched against the call's CiscoConnectionId, not its
                // CiscoCallId.
                var eventParked = parked.FindAll(c =>
                    c.CiscoCallId == call.CiscoConnectionId && c.OperatorId == call.OperatorId);
                ConsoleEventWeb eventEnded = ended.Find(c =>
                    c.CiscoCallId == call.CiscoCallId && c.OperatorId == call.OperatorId);


                // Adds at most one Call entry: when there is an answered or ringing event, or else
                // when there is an ended event.
                if (eventAnswered.Count > 0 || eventRinging != null)
                {
                    finalReportWeb.Add(new CallTypeInGranularity()
                    {
                        CallType = WebCallType.Call,
                        Granularity = callGranularityBefore,
                        Id = call.CiscoCallId
                    });
                }
                else if (eventEnded != null)
                {
                    finalReportWeb.Add(new CallTypeInGranularity()
                    {
                        CallType = WebCallType.Call,
                        Granularity = callGranularityBefore,
                        Id = call.CiscoCallId
                    });
                }

                // Adds one Hold entry per hold event. Its CallDuration is the number of seconds
                // from the hold's start to the first answered event after it; if there is none, it
                // runs to the ended event. If neither exists, the duration keeps its default. For
                // example, a hold at 10:00:00 answered again at 10:00:30 gives 30, and with no
                // later answer but an end at 10:01:15 it gives 75.
                for (var i = 0; i < eventHold.Count; i++)
                {
                    var cType = new CallTypeInGranularity()
                    {
                        Id = eventHold[i].CiscoCallId,
                        CallType = WebCallType.Hold,
                        Granularity = callGranularityBefore
                    };

                    eventAnswered = eventAnswered.OrderBy(c => c.Start).ToList();

                    if (eventAnswered.Count == 0)
                    {
                        if (eventEnded != null)
                            cType.CallDuration = (eventEnded.Start - eventHold[i].Start).TotalSeconds;
                    }
                    else
                    {
                        // eventAnswered is overwritten with the filtered list. Later hold
                        // iterations therefore see only answers that came after an earlier hold's
                        // start.
                        eventAnswered = eventAnswered.Where(c => c.Start > eventHold[i].Start).OrderBy(c => c.Start)
                            .ToList();
                        if (eventAnswered.Count == 0)
                        {
                            if (eventEnded != null)
                                cType.CallDuration = (eventEnded.Start - eventHold[i].Start).TotalSeconds;
                        }
                        else
                        {
                            try
                            {
                                cType.CallDuration =
                                    (eventAnswered.First().Start - eventHold[i].Start).TotalSeconds;

                                // Only the answer-based duration is rounded to two decimals; the
                                // duration measured to the ended event is left unrounded.
                                cType.CallDuration = Math.Round(cType.CallDuration, 2);
                            }
                            catch
                            {
                                // On an exception a message is written to the console and the
                                // entry is still added, keeping whatever duration was set before
                                // the failure.
                                Console.Write("Erro ao procesar diferença de Hold nos dados");
                            }
                        }
                    }

                    finalReportWeb.Add(cType);
                }

                // One Consult entry per consult-transferred event, with the Id taken from the
                // event.
                foreach (var eventConsult in eventConsultTransferred)
                {
                    var cType = new CallTypeInGranularity();
                    cType.Id = eventConsult.CiscoCallId;
                    cType.CallType = WebCallType.Consult;
                    cType.Granularity = callGranularityBefore;
                    finalReportWeb.Add(cType);
                }

                // One Parked entry per parked event, with the Id taken from the call, not from the
                // parked event.
                foreach (var eventPark in eventParked)
                {
                    CallTypeInGranularity cType = new CallTypeInGranularity();
                    cType.Id = call.CiscoCallId;
                    cType.CallType = WebCallType.Parked;
                    cType.Granularity = callGranularityBefore;
                    finalReportWeb.Add(cType);
                }

                // At most one Transferred entry per call, because only the first matching
                // transferred event is looked up.
                if (eventTransferred != null)
                {
                    var cType = new CallTypeInGranularity();
                    cType.CallType = WebCallType.Transferred;
                    cType.Granularity = callGranularityBefore;
                    cType.Id = eventTransferred.CiscoCallId;
                    finalReportWeb.Add(cType);
                }
            }

            return finalReportWeb;
        }

       
    }
}
