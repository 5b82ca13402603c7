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

                ConsoleEvent established1;
                ConsoleEvent talking1;
                ConsoleEvent ringing1;
                ConsoleEvent ended1;
                ConsoleEvent transferred1;
                ConsoleEvent held1;
                ReportDumpCalls dumpCall = new ReportDumpCalls();
                OperatorView operatorView;
                string receiver;

                established1 = established.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                talking1 = talking.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                ringing1 = ringing.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                ended1 = ended.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                transferred1 = transferred.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
                held1 = held.Find(c => c.CallId == console.CallId && c.MonitoredNumber == console.MonitoredNumber && c.OperatorId == console.OperatorId);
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
                if (string.IsNullOrEmpty(console.RemoteNumber))
                {
                    if (established1 == null || string.IsNullOrEmpty(established1.RemoteNumber))
                    {
                        caller = "External";
                    }
                    else
                    {
                        caller = established1.RemoteNumber;
                    }
                }
                else
                {
                    caller = console.RemoteNumber;
                }

                dumpCall.StartTime = console.StartTime;

                if (established1 != null && ended1 != null)
                {
                    if (ringing1 != null)
                    {
                        if (talking1 != null)
                        {
                            CallDirection direction =
                                ringing1.StartTime.Ticks < talking1.StartTime.Ticks ? CallDirection.Incoming : CallDirection.Outgoing;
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
                            dumpCall.EndTime = ended1.StartTime;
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
                        dumpCall.EndTime = ended1.StartTime;
                    }

                    if (held1 != null)
                    {
                        dumpCall.WasHeld = true;
                        dumpCall.HoldStartTime = held1.StartTime;
                    }

                    if (transferred1 != null)
                    {
                        dumpCall.WasTransferred = true;
                        dumpCall.TransferredStartTime = transferred1.StartTime;
                    }

                    dumpCalls.Add(dumpCall);

                } // CALL END AFTER CMD END REQUEST
                else if (established1 != null)
                {

                    ConsoleEvent endCmdEvent = endedByCmd.Find(c => c.CallId == console.CallId);
                    if (endCmdEvent != null)
                    {
                        if (ringing1 != null)
                        {
                            if (talking1 != null)
                            {
                                CallDirection direction =
                               ringing1.StartTime.Ticks < talking1.StartTime.Ticks ? CallDirection.Incoming : CallDirection.Outgoing;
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
                ConsoleEventWeb talking1;
                ConsoleEventWeb ringing1;
                ConsoleEventWeb ended1;
                ConsoleEventWeb transferred1;
                ConsoleEventWeb held1;

                talking1 = talking.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                ringing1 = ringing.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                ended1 = ended.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                transferred1 = transferred.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                held1 = held.Find(c => c.CiscoCallId == consoleEvent.CiscoCallId && c.OperatorId == consoleEvent.OperatorId);
                
                Operator @operator = OperatorModel.GetInstance().GetOperator(consoleEvent.OperatorId);

                if (ended1 == null)
                {
                    continue;
                }

                dumpCall.StartTime = consoleEvent.Start;
                dumpCall.Caller = consoleEvent.CallingAddress;
                dumpCall.Receiver = consoleEvent.CalledAddress;
                dumpCall.EndTime = ended1.Start;

                if (held1 != null)
                {
                    dumpCall.WasHeld = true;
                    dumpCall.HoldStartTime = held1.Start;
                }

                if (transferred1 != null)
                {
                    dumpCall.WasTransferred = true;
                    dumpCall.TransferredStartTime = transferred1.Start;
                }

                dumpCalls.Add(dumpCall);                
            }
       
        }
    }
}
