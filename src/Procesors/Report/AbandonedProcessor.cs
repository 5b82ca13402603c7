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
            foreach (var c in initialized.Where(c => !callIdProcessedList.Contains(c.CallId)))
            {
                callIdProcessedList.Add(c.CallId);
                ConsoleEvent a = answered.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                ConsoleEvent e = established.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                ConsoleEvent r = ringing.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                ConsoleEvent d = ended.Find(c1 => c1.CallId == c.CallId && c1.MonitoredNumber == c.MonitoredNumber);
                if (a == null && d != null && e != null)
                {
                    ReportCallByOperator report = new ReportCallByOperator();
                    ReportHelper.CalculateStatus(r, a, report, d, c);// llena los datos del reporte de acuerdo a la metrica que se midio
                    if ("Outgoing".Equals(report.Direction))
                        continue;

                    Operator operatorAsoc = OperatorModel.GetInstance().GetOperator(e.OperatorId);

                    DateTime end = d.StartTime;
                    TimeSpan time = end.Subtract(e.StartTime);
                    double dif = (double) time.TotalSeconds;

                    if (dif > 0.5)
                    {
                        finalReport.AbandonedCalls.Add(new AbandonedCall
                        {
                            StartDate = c.StartTime,
                            CalledNumber = e.CalledNumber ?? "Unavailable",
                            CallANI = e.CallingNumber ?? c.RemoteNumber ?? "unavailable",
                            OperatorName = operatorAsoc.firstName + " " + operatorAsoc.lastName,
                            CallAbandonedTime = d.StartTime,
                            CallTimeToAbandonAvg = dif
                        });
                    }
                }
            }
        }

        public static void ProcessAbandonedWeb(List<ConsoleEventWeb> initialized, List<long> callIdProcessedList, List<ConsoleEventWeb> inProgress, List<ConsoleEventWeb> alerting, List<ConsoleEventWeb> talking, List<ConsoleEventWeb> ended, ReportAbandonedCall finalReport)
        {
            foreach (var c in initialized.Where(c => !callIdProcessedList.Contains(c.CiscoCallId)))
            {
                callIdProcessedList.Add(c.CiscoCallId);
                ConsoleEventWeb a = inProgress.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                ConsoleEventWeb e = alerting.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                ConsoleEventWeb r = talking.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                ConsoleEventWeb d = ended.Find(c1 => c1.CiscoCallId == c.CiscoCallId && c1.OperatorId == c.OperatorId);
                if (a != null)
                {
                    if (e != null && r != null && d != null)
                        continue;
                    if (e != null && d != null)
                    {
                        ReportCallByOperator report = new ReportCallByOperator();
                        Operator operatorAsoc = OperatorModel.GetInstance().GetOperator(c.OperatorId);

                        DateTime end = d.Start;
                        TimeSpan time = end.Subtract(e.Start);
                        double dif = (double) time.TotalSeconds;

                        if (dif > 0.5)
                        {
                            finalReport.AbandonedCalls.Add(new AbandonedCall
                            {
                                StartDate = c.Start,
                                CalledNumber = a.CalledAddress ?? "Unavailable",
                                CallANI = a.CallingAddress ?? "unavailable",
                                OperatorName = operatorAsoc.firstName + " " + operatorAsoc.lastName,
                                CallAbandonedTime = d.Start,
                                CallTimeToAbandonAvg = dif,
                                Id = a.CiscoCallId
                            });
                        }
                    }
                }
            }
        }
    }
}
