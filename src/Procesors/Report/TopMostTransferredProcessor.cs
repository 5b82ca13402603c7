/*
 * Counts transferred calls per destination number from lists of console events and adds the counts
 * to the caller's finalReport list, which may already hold entries. Both methods take each call id
 * once from the initialized list and gather that call's events from the other lists. Each then
 * picks at most one destination number for the call and either increments the matching report
 * entry or appends a new one. The first method uses CallId and MonitoredNumber and weighs several
 * kinds of transfer event. The web method uses CiscoCallId and OperatorId.
 */
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using Quartz.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraNix.API.Procesors.Report
{
	public class TopMostTransferredProcessor
	{
		public static void ProcessTopMostTransferred(List<ConsoleEvent> initialized, List<ConsoleEvent> answered, List<ConsoleEvent> transferredByTransferResult, 
			List<ConsoleEvent> transferredByTermConnSelectChanged, List<ConsoleEvent> consultTransferred, List<ConsoleEvent> possibleConsultTransferred,
			List<ConsoleEvent> transferredEnd, List<ConsoleEvent> ended, List<ReportTopTransferredCalls> finalReport)
		{
			// Call ids already handled, so a call with several initialized events (one per
			// monitored number) is counted only at its first occurrence.
			var usedCallsList = new List<int>();
			foreach (var initializedCC in initialized)
			{
				if (usedCallsList.Contains(initializedCC.CallId))
					continue;

				var callList = initialized.FindAll(c => c.CallId == initializedCC.CallId);

				// Transfer events from any monitored number that saw the call initialized count
				// for the call, not just the first one.
				var monitoredNumberIdentified = callList.Select(c => c.MonitoredNumber).ToList();

				usedCallsList.Add(initializedCC.CallId);

				var answeredCC = answered.Find(c => c.CallId == initializedCC.CallId && c.MonitoredNumber == initializedCC.MonitoredNumber);

				var transferredListTRA = transferredByTransferResult.FindAll(c => c.CallId == initializedCC.CallId && monitoredNumberIdentified.Contains(c.MonitoredNumber));
				var transferredListTCSC = transferredByTermConnSelectChanged.FindAll(c => c.CallId == initializedCC.CallId && monitoredNumberIdentified.Contains(c.MonitoredNumber));
				var consultListTRA = consultTransferred.FindAll(c => c.CallId == initializedCC.CallId);
				var consultListTCSC = possibleConsultTransferred.FindAll(c => c.CallId == initializedCC.CallId);
				var transferredEndCC = transferredEnd.Find(c => c.CallId == initializedCC.CallId && c.MonitoredNumber == initializedCC.MonitoredNumber);
				var endedCC = ended.Find(c => c.CallId == initializedCC.CallId && c.MonitoredNumber == initializedCC.MonitoredNumber);

				var wasTransferred = 0;
				var transferredNumber = "";

				// Priority order: consult transfer first, then transfer result, then
				// terminal-connection change. The last two count only if the call has no possible
				// consult transfer. For example, a call with one transfer-result event and one
				// possible-consult event is not counted.
				if (consultListTRA.Count > 0)
				{
					// Prefers the transfer-end event for the first initialized monitored number;
					// otherwise it uses the first consult event's TransferNumber.
					transferredNumber = transferredEndCC != null ? transferredEndCC.TransferNumber : consultListTRA.First().TransferNumber;
					wasTransferred ++;
				}
				else if (transferredListTRA.Count > 0)
				{
					if (consultListTCSC.Count == 0)
					{
						wasTransferred ++;
						// Falls back to RemoteNumber when TransferNumber is null or whitespace.
						transferredNumber = !transferredListTRA.First().TransferNumber.IsNullOrWhiteSpace() ? transferredListTRA.First().TransferNumber : transferredListTRA.First().RemoteNumber;
					}
				}else if (transferredListTCSC.Count > 0)
				{ 
					if (consultListTCSC.Count == 0)
					{
						transferredNumber = !transferredListTCSC.First().TransferNumber.IsNullOrWhiteSpace() ? transferredListTCSC.First().TransferNumber : transferredListTCSC.First().RemoteNumber;
						wasTransferred ++;
					}
				}

				// wasTransferred is at most 1, so each call adds one to a single destination.
				if (wasTransferred <= 0 || transferredNumber == null)
					continue;

				// Entries are matched by exact, case-sensitive string equality on the number.
				var transferredReport = finalReport.Find(c => c.TransferredNumber.Equals(transferredNumber));

				if (transferredReport != null)
				{
					transferredReport.Amount += wasTransferred;

					// The same object, now with the higher count, is moved to the end of the list.
					finalReport.RemoveAll(c => c.TransferredNumber.Equals(transferredNumber));
					finalReport.Add(transferredReport);
				}
				else
				{
					transferredReport = new ReportTopTransferredCalls
					{
						TransferredNumber = transferredNumber,
						Amount = wasTransferred
					};

					finalReport.Add(transferredReport);
				}
			}
		}

		public static void ProcessTopMostTransferredWeb(List<ConsoleEventWeb> initialized, List<ConsoleEventWeb> inProgress, List<ConsoleEventWeb> transferred, 
			List<ConsoleEventWeb> ended, List<ReportTopTransferredCalls> finalReport)
		{
			var usedCallsList = new List<int>();
			foreach (var initializedCC in initialized)
			{
				if (usedCallsList.Contains(initializedCC.CiscoCallId))
					continue;

				var callList = initialized.FindAll(c => c.CiscoCallId == initializedCC.CiscoCallId);

				var monitoredNumberIdentified = callList.Select(c => c.OperatorId).ToList();

				usedCallsList.Add(initializedCC.CiscoCallId);

				var answeredCC = inProgress.Find(c => c.CiscoCallId == initializedCC.CiscoCallId && c.OperatorId == initializedCC.OperatorId);

				var transferredList = transferred.FindAll(c => c.CiscoCallId == initializedCC.CiscoCallId && monitoredNumberIdentified.Contains(c.OperatorId));

				var endedCC = ended.Find(c => c.CiscoCallId == initializedCC.CiscoCallId && c.OperatorId == initializedCC.OperatorId);

				var wasTransferred = 0;
				var transferredNumber = "";
				// A web call counts only if the first initialized operator has both an in-progress
				// event and an ended event for it.
				if (answeredCC == null || endedCC == null)
					continue;

				if (transferredList.Count > 0)
				{
					// Takes the first transfer event's TransferNumber, with no RemoteNumber
					// fallback.
					transferredNumber = transferredList.First().TransferNumber;
					wasTransferred ++;
				}

				if (wasTransferred <= 0 || transferredNumber == null)
					continue;

				var transferredReport = finalReport.Find(c => c.TransferredNumber.Equals(transferredNumber));

				if (transferredReport != null)
				{
					transferredReport.Amount += wasTransferred;

					// Same accumulation as the console version: the entry is removed and re-added
					// at the end with its updated Amount.
					finalReport.RemoveAll(c => c.TransferredNumber.Equals(transferredNumber));
					finalReport.Add(transferredReport);
				}
				else
				{
					transferredReport = new ReportTopTransferredCalls
					{
						TransferredNumber = transferredNumber,
						Amount = wasTransferred
					};

					finalReport.Add(transferredReport);
				}
			}
		}
	}
}
