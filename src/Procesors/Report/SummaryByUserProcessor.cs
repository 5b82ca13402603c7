/*
 * Builds per-operator call summaries from lists of console events that have already been split by
 * event type, merging each call into a shared list of ReportSummaryByUser rows. Each entry point
 * walks the initialized events, skips calls whose id is already in the shared processed-id list,
 * and looks up the matching answered, ended and other events for the same call. It derives a
 * direction, an extension and a talk time for the call. It then adds these to the user's general,
 * inbound and outbound per-extension buckets through CalculateStatisticsByExtension, followed by
 * hold and transfer totals. One entry point handles ConsoleEvent data matched by CallId and
 * MonitoredNumber; the other handles ConsoleEventWeb data matched by CiscoCallId and OperatorId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using ValraNix.API.Services;
using log4net;

namespace ValraNix.API.Procesors.Report
{
    /// <summary>
    /// Stateless apart from the logger; both entry points mutate the lists passed in
    /// (callIdProcessedList and reportSummaryByUser), so callers share state only through those
    /// arguments.
    /// </summary>
    public class SummaryByUserProcessor
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Folds each unprocessed call into reportSummaryByUser. The three amountOf* arguments are
        /// value parameters, so their resets and ref updates stay local to this call. They act as
        /// running transfer and hold counters that restart whenever a new user row is created.
        /// </summary>
        public static void ProcessSummaryByUser(List<ConsoleEvent> initialized, List<int> callIdProcessedList,
            List<ConsoleEvent> answered, List<ConsoleEvent> established, List<ConsoleEvent> ringing,
            List<ConsoleEvent> ended, List<ConsoleEvent> transferredByTransferResult,
            List<ConsoleEvent> transferredByTermConnSelectChanged, List<ConsoleEvent> hold,
            List<ConsoleEvent> consultTransferred, List<ReportSummaryByUser> reportSummaryByUser,
            int amountOfTransferred, int amountOfConsultTransferred, int amountOfHold)
        {

            var initializedFiltered =
                initialized.Where(c => !callIdProcessedList.Contains(c.CallId));
            foreach (var callInitialized in initializedFiltered)
            {
                // Collects every monitored number seen on this call. Only the two transfer lookups
                // below use it; the other lookups match just this event's own monitored number.
                List<string> monitoredNumbers = initialized.FindAll(c => c.CallId == callInitialized.CallId).Select(c => c.MonitoredNumber).ToList();

                callIdProcessedList.Add(callInitialized.CallId);

                var operatorBySystem = OperatorModel.GetInstance().GetOperator(callInitialized.OperatorId);

                // Find returns the first match in list order, or null when there is none.
                var answeredFound = answered.Find(c => c.CallId == callInitialized.CallId && c.MonitoredNumber == callInitialized.MonitoredNumber);
                var establishedFound = established.Find(c => c.CallId == callInitialized.CallId && c.MonitoredNumber == callInitialized.MonitoredNumber);
                var endedFound = ended.Find(c => c.CallId == callInitialized.CallId && c.MonitoredNumber == callInitialized.MonitoredNumber);
                var ringingFound = ringing.Find(c => c.CallId == callInitialized.CallId && c.MonitoredNumber == callInitialized.MonitoredNumber);
                var transferredFound = transferredByTransferResult.FindAll(c => c.CallId == callInitialized.CallId && monitoredNumbers.Contains(c.MonitoredNumber));
                var transferredByTermConnFound = transferredByTermConnSelectChanged.FindAll(c => c.CallId == callInitialized.CallId && monitoredNumbers.Contains(c.MonitoredNumber));
                var holdsFound = hold.FindAll(c => c.CallId == callInitialized.CallId && c.MonitoredNumber == callInitialized.MonitoredNumber);
                var consultTransferredFound = consultTransferred.FindAll(c => c.CallId == callInitialized.CallId && c.MonitoredNumber == callInitialized.MonitoredNumber);

                // A call is counted only when answered, established and ended events all exist; a
                // missing ringing event is allowed and passed on as null.
                if (answeredFound == null) continue;
                if (establishedFound == null) continue;
                if (endedFound == null) continue;

                var reportCallByOperator = new ReportCallByOperator();

                // CalculateStatus fills reportCallByOperator, and its Direction chooses the branch
                // below.
                ReportHelper.CalculateStatus(ringingFound, answeredFound, reportCallByOperator, endedFound, callInitialized);

                var calledNumber = "";
                var totalTalkTimeSeconds = 0.0;
                var totalInternalCalls = 0;
                var totalInboundCalls = 0;
                var totalOutboundCalls = 0;
                  
                // INTERNAL uses the called number as the extension, and "Incoming" uses the
                // calling number. "Outgoing" drops the call entirely. Any other direction keeps
                // the empty extension and reaches only the general summary.
                if (ConnectionDirection.INTERNAL.Equals(reportCallByOperator.Direction))
                {
                    calledNumber = callInitialized.CalledNumber;
                    totalInternalCalls += 1;
                }
                else if ("Incoming".Equals(reportCallByOperator.Direction))
                {
                    calledNumber = callInitialized.CallingNumber;
                    totalInboundCalls += 1;
                }
                else if ("Outgoing".Equals(reportCallByOperator.Direction))
                    continue;

                // Every call that gets this far adds 1 here, so GeneralSummary counts all kept
                // calls regardless of direction.
                totalOutboundCalls += 1;
                
                // Talk time runs from the established event to the ended event: established at
                // 10:00:00 and ended at 10:02:30 gives 150 seconds.
                totalTalkTimeSeconds = endedFound.StartTime.Subtract(establishedFound.StartTime).TotalSeconds;

                // Rows are matched by operator userId, so calls from different operators with the
                // same user id merge into one row.
                var reportSummaryByUserFound = reportSummaryByUser.FirstOrDefault(c => c.UserId.Equals(operatorBySystem.userId));
                if (reportSummaryByUserFound == null)
                {
                    reportSummaryByUserFound = new ReportSummaryByUser
                    {
                        UserId = operatorBySystem.userId,
                        UserName = operatorBySystem.firstName + " " + operatorBySystem.lastName,
                        Hold = 0,
                        HoldAvg = 0.0,
                        TransferOut = 0
                    };

                    // A new row starts with this call's extension; existing rows gain the
                    // extension only if it is not already listed.
                    reportSummaryByUserFound.Extensions.Add(calledNumber);

                    amountOfTransferred = 0;
                    amountOfConsultTransferred = 0;
                    amountOfHold = 0;
                    reportSummaryByUser.Add(reportSummaryByUserFound);
                }
                else
                    if (!reportSummaryByUserFound.Extensions.Contains(calledNumber))
                    reportSummaryByUserFound.Extensions.Add(calledNumber);

                // Internal calls go to OutboundSummary and incoming calls to InboundSummary, each
                // both per extension and under the "GENERAL" key. Zero counts are ignored by the
                // helper.
                CalculateStatisticsByExtension(reportSummaryByUserFound.GeneralSummary, calledNumber, totalOutboundCalls, totalTalkTimeSeconds);

                CalculateStatisticsByExtension(reportSummaryByUserFound.InboundSummary, calledNumber, totalInboundCalls, totalTalkTimeSeconds);

                CalculateStatisticsByExtension(reportSummaryByUserFound.OutboundSummary, calledNumber, totalInternalCalls, totalTalkTimeSeconds);

                CalculateStatisticsByExtension(reportSummaryByUserFound.InboundSummary, "GENERAL", totalInboundCalls, totalTalkTimeSeconds);

                CalculateStatisticsByExtension(reportSummaryByUserFound.OutboundSummary, "GENERAL", totalInternalCalls, totalTalkTimeSeconds);

                if (holdsFound.Count > 0)
                {
                    var holdCount = 0;
                    var totalHoldSeconds = 0.0;
                    foreach (var actualHoldEvent in holdsFound)
                    {
                        // A hold's length is the time until the first answered event in list order
                        // that starts after the hold on the same call and monitored number. Holds
                        // with no later answer are not counted.
                        var heldPhoneCall = answered.Find(c => c.StartTime > actualHoldEvent.StartTime && c.CallId == actualHoldEvent.CallId && c.MonitoredNumber == actualHoldEvent.MonitoredNumber);
                        if (heldPhoneCall != null)
                        {
                            totalHoldSeconds += heldPhoneCall.StartTime.Subtract(actualHoldEvent.StartTime).TotalSeconds;
                            holdCount++;
                        }
                    }
                    // The first holds for a user set a plain mean; otherwise the mean is
                    // re-weighted. For example, Hold 2 with an average of 30 plus one new
                    // 60-second hold gives Hold 3 and HoldAvg 30*2/3 + 60/3 = 40.
                    if (reportSummaryByUserFound.Hold == 0 && holdCount != 0)
                    {
                        reportSummaryByUserFound.HoldAvg = totalHoldSeconds / holdCount;
                        reportSummaryByUserFound.Hold = holdCount;
                    }
                    else if (holdCount != 0)
                    {
                        reportSummaryByUserFound.Hold = reportSummaryByUserFound.Hold + holdCount;

                        reportSummaryByUserFound.HoldAvg = (reportSummaryByUserFound.HoldAvg * (reportSummaryByUserFound.Hold - holdCount) / reportSummaryByUserFound.Hold) + (totalHoldSeconds / reportSummaryByUserFound.Hold);
                    }
                }

                // AmountOfTransferred advances the three running counters by ref. It also receives
                // the complete term-connection list, not just this call's matches.
                ReportHelper.AmountOfTransferred(transferredFound, ref amountOfTransferred, consultTransferredFound, transferredByTermConnFound, transferredByTermConnSelectChanged, holdsFound, ref amountOfConsultTransferred, ref amountOfHold);
                // TransferOut is overwritten with the current running totals rather than added to.
                reportSummaryByUserFound.TransferOut = amountOfConsultTransferred + amountOfTransferred;
            }
        }


        /// <summary>
        /// Same aggregation for web events, keyed by CiscoCallId and operator; transfers are
        /// counted directly instead of through ReportHelper.
        /// </summary>
        public static void ProcessSummaryByUserWeb(List<ConsoleEventWeb> initialized, List<int> callIdProcessedList, List<ConsoleEventWeb> answered, List<ConsoleEventWeb> ringing, List<ConsoleEventWeb> ended, List<ConsoleEventWeb> transferred, List<ConsoleEventWeb> hold, List<ConsoleEventWeb> consultTransferred, List<ReportSummaryByUser> reportSummaryByUser, int amountOfTransferred, int amountOfConsultTransferred, int amountOfHold)
        {
            var initializedFiltered =
                initialized.Where(c => !callIdProcessedList.Contains(c.CiscoCallId));
            foreach (var callInitialized in initializedFiltered)
            {
                List<string> operatorIds = initialized.FindAll(c => c.CiscoCallId == callInitialized.CiscoCallId).Select(c => c.OperatorId).ToList();
                ReportSummaryByUser reportSummaryByUserFound = null;

                callIdProcessedList.Add(callInitialized.CiscoCallId);

                var operatorBySystem = OperatorModel.GetInstance().GetOperator(callInitialized.OperatorId);

                var ringingFound = ringing.Find(c => c.CiscoCallId == callInitialized.CiscoCallId && c.OperatorId == callInitialized.OperatorId);
                var answeredFound = answered.Find(c => c.CiscoCallId == callInitialized.CiscoCallId && c.OperatorId == callInitialized.OperatorId);
                var endedFound = ended.Find(c => c.CiscoCallId == callInitialized.CiscoCallId && c.OperatorId == callInitialized.OperatorId);
                var transferedFound = transferred.FindAll(c => c.CiscoCallId == callInitialized.CiscoCallId && c.OperatorId == callInitialized.OperatorId);
                var consultTransfered = consultTransferred.FindAll(c => c.CiscoCallId == callInitialized.CiscoCallId && c.OperatorId == callInitialized.OperatorId);
                var holdsFound = hold.FindAll(c => c.CiscoCallId == callInitialized.CiscoCallId && c.OperatorId == callInitialized.OperatorId);

                // Skips calls that never ended, or that rang but were not answered. A call with
                // neither ringing nor answered events is kept with a null answeredFound.
                if (endedFound == null
                    || ringingFound != null && answeredFound == null) continue;

                var calledNumber = "";
                var totalTalkTimeSeconds = 0.0;
                var totalExternalCalls = 0;
                var totalInboundCalls = 0;
                var totalOutboundCalls = 0;

                // INCOMING takes the called address and feeds InboundSummary through
                // totalExternalCalls. OUTGOING takes the calling address and feeds OutboundSummary
                // through totalInboundCalls.
                if (ConnectionDirection.INCOMING.Equals(callInitialized.Direction))
                {
                    calledNumber = callInitialized.CalledAddress;
                    totalExternalCalls += 1;
                }
                else if (ConnectionDirection.OUTGOING.Equals(callInitialized.Direction))
                {
                    calledNumber = callInitialized.CallingAddress;
                    totalInboundCalls += 1;
                }
                totalOutboundCalls += 1;
                try
                {
                    // When answeredFound is null the access throws; the catch logs it at debug
                    // level and records 0 seconds of talk time, which still counts toward
                    // averages.
                    totalTalkTimeSeconds = endedFound.Start.Subtract(answeredFound.Start).TotalSeconds;
                }
                catch (Exception ex)
                {
                    logger.Debug("Error on totalTalkTimeSeconds = endedFound.Start.Subtract(answeredFound.Start).TotalSeconds" + ex);
                    totalTalkTimeSeconds = 0.0;
                }

                // operatorBySystem is dereferenced without a check, so GetOperator must return an
                // operator for every event's OperatorId.
                reportSummaryByUserFound = reportSummaryByUser.FirstOrDefault(c => c.UserId.Equals(operatorBySystem.userId));
                if (reportSummaryByUserFound == null)
                {
                    reportSummaryByUserFound = new ReportSummaryByUser
                    {
                        UserId = operatorBySystem.userId,
                        UserName = operatorBySystem.firstName + " " + operatorBySystem.lastName,
                        Hold = 0,
                        HoldAvg = 0.0,
                        TransferOut = 0
                    };

                    reportSummaryByUserFound.Extensions.Add(calledNumber);

                    amountOfTransferred = 0;
                    amountOfConsultTransferred = 0;
                    amountOfHold = 0;
                    reportSummaryByUser.Add(reportSummaryByUserFound);
                }
                else
                    if (!reportSummaryByUserFound.Extensions.Contains(calledNumber))
                    reportSummaryByUserFound.Extensions.Add(calledNumber);


                CalculateStatisticsByExtension(reportSummaryByUserFound.GeneralSummary, calledNumber, totalOutboundCalls, totalTalkTimeSeconds);
                CalculateStatisticsByExtension(reportSummaryByUserFound.InboundSummary, calledNumber, totalExternalCalls, totalTalkTimeSeconds);
                CalculateStatisticsByExtension(reportSummaryByUserFound.OutboundSummary, calledNumber, totalInboundCalls, totalTalkTimeSeconds);
                CalculateStatisticsByExtension(reportSummaryByUserFound.InboundSummary, "GENERAL", totalExternalCalls, totalTalkTimeSeconds);
                CalculateStatisticsByExtension(reportSummaryByUserFound.OutboundSummary, "GENERAL", totalInboundCalls, totalTalkTimeSeconds);

                var holdCount = 0;
                var totalHoldSeconds = 0.0;

                if (holdsFound.Count > 0)
                {
                    foreach (var actualHoldEvent in holdsFound)
                    {
                        var heldPhoneCall =
                            answered.Find(c => c.Start > actualHoldEvent.Start && c.CiscoCallId == actualHoldEvent.CiscoCallId && c.OperatorId == actualHoldEvent.OperatorId);
                        if (heldPhoneCall != null)
                        {
                            totalHoldSeconds += heldPhoneCall.Start.Subtract(actualHoldEvent.Start).TotalSeconds;
                            holdCount++;
                        }
                    }
                    if (reportSummaryByUserFound.Hold == 0 && holdCount != 0)
                    {
                        reportSummaryByUserFound.HoldAvg = totalHoldSeconds / holdCount;
                        reportSummaryByUserFound.Hold = holdCount;
                    }
                    else if (holdCount != 0)
                    {
                        reportSummaryByUserFound.Hold = reportSummaryByUserFound.Hold + holdCount;

                        reportSummaryByUserFound.HoldAvg = (reportSummaryByUserFound.HoldAvg * (reportSummaryByUserFound.Hold - holdCount) / reportSummaryByUserFound.Hold) + (totalHoldSeconds / reportSummaryByUserFound.Hold);
                    }
                }

                amountOfConsultTransferred += consultTransfered.Count();
                amountOfTransferred += transferedFound.Count();
                reportSummaryByUserFound.TransferOut = amountOfConsultTransferred + amountOfTransferred;
            }
        }

        /// <summary>
        /// Keeps a running count, average and maximum talk time per extension key within one
        /// summary list. The average is re-weighted on each merge: TotalCalls 3 with an average of
        /// 100 plus one 200-second call gives 4 calls and 100*3/4 + 200/4 = 125.
        /// </summary>
        private static void CalculateStatisticsByExtension(List<NumberByExtension> summaryList, string extension, int calls, double talkTimeSeconds)
        {
            // Zero counts leave the list untouched, so no empty bucket rows are created.
            if (calls == 0) return;

            // Keys are compared as exact strings, so an empty extension forms its own bucket.
            var byExtensionFound = summaryList.FirstOrDefault(c => c.Extension == extension);
            if (byExtensionFound != null)
            {
                byExtensionFound.TotalCalls = byExtensionFound.TotalCalls + calls;
                byExtensionFound.TotalAvgTalkTime = (byExtensionFound.TotalAvgTalkTime * (byExtensionFound.TotalCalls - calls) / byExtensionFound.TotalCalls) + (talkTimeSeconds / byExtensionFound.TotalCalls);
                if (byExtensionFound.TotalMaxTalkTime < talkTimeSeconds)
                    byExtensionFound.TotalMaxTalkTime = talkTimeSeconds;
                return;
            }

            // The first call for a key sets both average and maximum to its talk time.
            var numberByExtension = new NumberByExtension
            {
                Extension = extension,
                TotalCalls = calls,
                TotalAvgTalkTime = talkTimeSeconds,
                TotalMaxTalkTime = talkTimeSeconds
            };


            summaryList.Add(numberByExtension);
        }
    }
}
