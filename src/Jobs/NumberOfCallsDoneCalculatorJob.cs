/*
 * Stores hourly call counts per operator incrementally. When the latest stored row for "all"
 * exists, it resumes one hour after it. Otherwise it clears rows through
 * RemoveFirstDayLastThreeMonths and backfills three months. For each operator it requests
 * hour-granularity call trends from the report service for that window and adds one row per hourly
 * bucket.
 */
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using ValraNix.API.Services;
using valranix.Entities.Reporting;
using log4net;
using Quartz;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class NumberOfCallsDoneCalculatorJob : IJob
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Task Execute(IJobExecutionContext context)
        {
            ReportService service = new ReportService();

            DateTime nowDate = DateTime.Now;
            // First-run window, used only when nothing is stored yet.
            DateTime fromDate = nowDate.AddMonths(-3);
            DateTime toDate = DateTime.Now;
            NumberOfCallsDone lastCalculation = NumberOfCallsDoneModel.GetInstance().FindTheLastestOneForThisOperator("all");
            if (lastCalculation != null)
            {
                nowDate = lastCalculation.Day;
                // Starts one hour after the last stored bucket so that bucket is not added again.
                fromDate = nowDate.AddHours(1);
                toDate = DateTime.Now;
            }
            else
            {
                NumberOfCallsDoneModel.GetInstance().RemoveFirstDayLastThreeMonths();
            }
            // Cuts the end back to the start of the current hour, e.g. 14:37:12 becomes 14:00:00,
            // so the unfinished hour is left out.
            toDate = toDate.Date.AddHours(toDate.Hour);
            ReportHelper.Granularity granularity = ReportHelper.Granularity.Hour;
            var operators = OperatorModel.GetInstance().GetOperators();
            foreach (var @operator in operators)
            {
                // Each operator is queried separately over the same window.
                var callTrends = service.GetCallTrends("-1", granularity, fromDate, toDate, @operator.Id, "-1");
                List<NumberOfCallsByTime> calls = callTrends.ReportCallTrendses;
                foreach (var callsByTime in calls)
                {
                    // The bucket label is turned into a date by replacing ':' with a space and 'h'
                    // with ':00'. A label ending ":14h" thus ends " 14:00" before
                    // Convert.ToDateTime parses it.
                    NumberOfCallsDoneModel.GetInstance().Add(new NumberOfCallsDone()
                    {
                        Day = Convert.ToDateTime(callsByTime.Time.Replace(":", " ").Replace("h", ":00")),
                        OperatorId = @operator.Id,
                        GroupId = @operator.GroupId,
                        Calls = callsByTime.AmountOfCalls,
                        Parked = callsByTime.AmountOfParked,
                        Hold = callsByTime.AmountOfHold,
                        Transferred = callsByTime.AmountOfTransferred,
                        Consult = callsByTime.AmountOfConsultTransferred,
                        AvgHold = callsByTime.AvgHold
                    });
                }
            }

            // Work is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }
    }
}
