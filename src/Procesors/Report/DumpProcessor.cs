using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using System;
using System.Collections.Generic;

namespace ValraNix.API.Procesors.Report
{
    /// <summary>
    /// Processor used to generate Dump report that list embergency calls based on given filters.
    /// </summary>
    public class DumpProcessor
    {
        /// <summary>
        /// This method will read all console events that match given filters and put together
        /// embergency calls that contains all events associated with calls.
        /// </summary>
        /// <param name="active">List of all console events that match given filters</param>
        /// <param name="established">List of all console events that match given filters in Established state</param>
        /// <param name="talking">List of all console events that match given filters in Talking state</param>
        /// <param name="ringing">List of all console events that match given filters in Ringing state</param>
        /// <param name="ended">List of all console events that match given filters in Ended state</param>
        /// <param name="transferred">List of all console events that match given filters in Transferred state</param>
        /// <param name="held">List of all console events that match given filters in Held state</param>
        /// <param name="dumpCalls">List of all processed calls for dump report</param>
        public static void ProcessDump(List<ConsoleEvent> active, List<ConsoleEvent> established, List<ConsoleEvent> talking, List<ConsoleEvent> ringing, List<ConsoleEvent> ended, 
            List<ConsoleEvent> transferred, List<ConsoleEvent> held, List<ReportDumpCalls> dumpCalls, List<ConsoleEvent> endedByCmd, List<int> callIdProcessedList)
        {
            // One row per CallId. The first active event of a call decides its row, and later
            // events of the same call are ignored even if they would have made one. The list is
            // shared with the caller, so calls already seen through the same list are skipped.
            foreach (ConsoleEvent console in active)
            {
                if (callIdProcessedList.Contains(console.CallId))
                {
                    continue;
                }
                else
                {
                    callIdProcessedList.Add(console.CallId);
                }

                ConsoleEvent establishedEvent;
                ConsoleEvent talkingEvent;
                ConsoleEvent ringingEvent;
                ConsoleEvent endedEvent;
                ConsoleEvent transferredEvent;
                ConsoleEvent heldEvent;
                ReportDumpCalls dumpCall = new ReportDumpCalls();
                OperatorView operatorView;
                string receiver;

                establishedEvent = established.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                talkingEvent = talking.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                ringingEvent = ringing.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                endedEvent = ended.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                transferredEvent = transferred.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                heldEvent = held.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                // The receiver is the operator's name, or "External" when no operator view is
                // found.
                operatorView = OperatorModel.GetInstance().GetOperatorViewForReportGetLoggedUser(console.OperatorId);

                if (operatorView != null)
                {
                    receiver = operatorView.firstName + " " + operatorView.lastName;
                }
                else
                {
                    receiver = "External";
                }

                string caller;
                // The caller is the remote number of the active event, then that of the
                // established event, and otherwise "External".
                if (string.IsNullOrEmpty(console.RemoteNumber))
                {
                    if (establishedEvent == null || string.IsNullOrEmpty(establishedEvent.RemoteNumber))
                    {
                        caller = "External";
                    }
                    else
                    {
                        caller = establishedEvent.RemoteNumber;
                    }
                }
                else
                {
                    caller = console.RemoteNumber;
                }

                dumpCall.StartTime = console.StartTime;

                // A row needs an established event plus an end, taken either from ended here or
                // from endedByCmd below. Otherwise no row is added, although the CallId is still
                // marked as processed.
                if (establishedEvent != null && endedEvent != null)
                {
                    if (ringingEvent != null)
                    {
                        if (talkingEvent != null)
                        {
                            // Ringing before talking means the call was incoming, so the remote
                            // party is the caller. Equal ticks count as outgoing.
                            CallDirection direction =
                                ringingEvent.StartTime.Ticks < talkingEvent.StartTime.Ticks ? CallDirection.Incoming : CallDirection.Outgoing;
                            if (direction.Equals(CallDirection.Incoming))
                            {
                                dumpCall.Caller = caller;
                                dumpCall.Receiver = receiver;
                            }
                            else if (direction.Equals(CallDirection.Outgoing))
                            {
                                dumpCall.Caller = receiver;
                                dumpCall.Receiver = caller;
                            }
                            dumpCall.EndTime = endedEvent.StartTime;
                        }
                        else
                        {
                            // A call that rang but never reached talking keeps incoming roles and
                            // gets EndTime equal to StartTime. Its duration is therefore zero even
                            // though an end event was found.
                            dumpCall.Caller = caller;
                            dumpCall.Receiver = receiver;
                            dumpCall.EndTime = console.StartTime;
                        }
                    }
                    else
                    {
                        // With no ringing event, the operator side is treated as the caller and
                        // the remote party as the receiver.
                        dumpCall.Caller = receiver;
                        dumpCall.Receiver = caller;
                        dumpCall.EndTime = endedEvent.StartTime;
                    }

                    // Only the first matching hold and the first matching transfer are recorded.
                    if (heldEvent != null)
                    {
                        dumpCall.WasHeld = true;
                        dumpCall.HoldStartTime = heldEvent.StartTime;
                    }

                    if (transferredEvent != null)
                    {
                        dumpCall.WasTransferred = true;
                        dumpCall.TransferredStartTime = transferredEvent.StartTime;
                    }

                    dumpCalls.Add(dumpCall);

                } // CALL END AFTER CMD END REQUEST
                else if (establishedEvent != null)
                {

                    // Matched on CallId only, so a command end from any leg or operator of the
                    // call closes it. Hold and transfer details are not filled in this branch.
                    ConsoleEvent endCmdEvent = endedByCmd.Find(c => c.CallId == console.CallId);
                    if (endCmdEvent != null)
                    {
                        if (ringingEvent != null)
                        {
                            if (talkingEvent != null)
                            {
                                CallDirection direction =
                               ringingEvent.StartTime.Ticks < talkingEvent.StartTime.Ticks ? CallDirection.Incoming : CallDirection.Outgoing;
                                if (direction.Equals(CallDirection.Incoming))
                                {
                                    dumpCall.Caller = caller;
                                    dumpCall.Receiver = receiver;
                                }
                                else if (direction.Equals(CallDirection.Outgoing))
                                {
                                    dumpCall.Caller = receiver;
                                    dumpCall.Receiver = caller;
                                }
                                dumpCall.EndTime = endCmdEvent.StartTime;
                            }
                            else
                            {
                                dumpCall.Caller = caller;
                                dumpCall.Receiver = receiver;
                                dumpCall.EndTime = console.StartTime;
                            }
                        }
                        else
                        {
                            dumpCall.Caller = receiver;
                            dumpCall.Receiver = caller;
                            dumpCall.EndTime = endCmdEvent.StartTime;
                        }
                        dumpCalls.Add(dumpCall);
                    }
                }
            }
        }

        /// <summary>
        /// This method will read all console events that match given filters and put together
        /// embergency calls that contains all events associated with calls.
        /// </summary>
        /// <param name="initialized">List of all console events that match given filters</param>
        /// <param name="talking">List of all console events that match given filters in Talking state</param>
        /// <param name="ringing">List of all console events that match given filters in Ringing state</param>
        /// <param name="ended">List of all console events that match given filters in Ended state</param>
        /// <param name="transferred">List of all console events that match given filters in Transferred state</param>
        /// <param name="held">List of all console events that match given filters in Held state</param>
        /// <param name="dumpCalls">List of all processed calls for dump report</param>
        public static void ProcessDumpWeb(List<ConsoleEventWeb> initialized, List<ConsoleEventWeb> talking, List<ConsoleEventWeb> ringing, List<ConsoleEventWeb> ended, List<ConsoleEventWeb> transferred, 
            List<ConsoleEventWeb> held, List<ReportDumpCalls> dumpCalls, List<int> callIdProcessedList )
        {
            // Web variant. Caller and receiver come straight from the calling and called
            // addresses, with no direction check.
            foreach (ConsoleEventWeb consoleEvent in initialized)
            {
                if (callIdProcessedList.Contains(consoleEvent.CiscoCallId))
                {
                    continue;
                }
                else
                {
                    callIdProcessedList.Add(consoleEvent.CiscoCallId);
                }
                ReportDumpCalls dumpCall = new ReportDumpCalls();
                ConsoleEventWeb talkingEvent;
                ConsoleEventWeb ringingEvent;
                ConsoleEventWeb endedEvent;
                ConsoleEventWeb transferredEvent;
                ConsoleEventWeb heldEvent;

                talkingEvent = talking.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                ringingEvent = ringing.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                endedEvent = ended.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                transferredEvent = transferred.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                heldEvent = held.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                
                Operator @operator = OperatorModel.GetInstance().GetOperator(consoleEvent.OperatorId);

                // Calls without an end event for this operator give no row. Their CiscoCallId
                // still stays in callIdProcessedList, so no later event of the same call can add
                // one.
                if (endedEvent == null)
                {
                    continue;
                }

                dumpCall.StartTime = consoleEvent.Start;
                dumpCall.Caller = consoleEvent.CallingAddress;
                dumpCall.Receiver = consoleEvent.CalledAddress;
                dumpCall.EndTime = endedEvent.Start;

                if (heldEvent != null)
                {
                    dumpCall.WasHeld = true;
                    dumpCall.HoldStartTime = heldEvent.Start;
                }

                if (transferredEvent != null)
                {
                    dumpCall.WasTransferred = true;
                    dumpCall.TransferredStartTime = transferredEvent.Start;
                }

                dumpCalls.Add(dumpCall);                
            }
       
        }
    }
}
