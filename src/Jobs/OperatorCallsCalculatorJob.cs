/*
 * Copies per-operator call records from the report service into the operator call store. It starts
 * just after the latest stored call's start time. On a first run it clears old rows with
 * RemoveFirstDayLastThreeMonths and covers the last thirty days.
 */
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using ValraNix.API.Services;
using log4net;
using Quartz;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class OperatorCallsCalculatorJob : IJob
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Task Execute(IJobExecutionContext context)
        {
            ReportService service = new ReportService();
            DateTime nowDate = DateTime.Now;
            DateTime fromDate = nowDate.AddDays(-30);
            DateTime toDate = DateTime.Now;
            var list = new List<ReportCallByOperator>();

            var lastCallRegister = OperatorCallModel.GetInstance().FindTheLastestOne("default");
            if (lastCallRegister != null)
            {
                // Adding one millisecond keeps the exact start instant of the stored call out of
                // the new window.
                fromDate = lastCallRegister.StartAtTime.AddMilliseconds(1);
                toDate = DateTime.Now;
            }
            else
            {
                OperatorCallModel.GetInstance().RemoveFirstDayLastThreeMonths();
            }

            // Fetches all records in the window in one call, then stores each one individually.
            list = service.GetCallsByOperatorId("-1", fromDate, toDate, "-1", "-1");
            foreach (var callByOperator in list)
            {
                OperatorCallModel.GetInstance().Add(callByOperator);
            }

            return Task.CompletedTask;
        }
    }
}
