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
            DateTime fromDate = nowDate.AddMonths(-3);
            DateTime toDate = DateTime.Now;
            var list = new List<ReportCallByOperator>();
            NumberOfCallsDone lastCalculation = NumberOfCallsDoneModel.GetInstance().FindTheLastestOneForThisOperator("all");
            if (lastCalculation != null)
            {
                nowDate = lastCalculation.Day;
                fromDate = nowDate.AddHours(1);
                toDate = DateTime.Now;
            }
            else
            {
                NumberOfCallsDoneModel.GetInstance().RemoveFirstDayLastThreeMonths();
            }
            toDate = toDate.Date.AddHours(toDate.Hour);
            String granularity = "Hour";

            Services.ReportHelper.Granularity grTime = (Services.ReportHelper.Granularity)Enum.Parse(typeof(Services.ReportHelper.Granularity), granularity, true);
            var operators = OperatorModel.GetInstance().GetOperators();
            foreach (var operatorengine in operators)
            {
                var amount = service.GetCallTrends("-1", grTime, fromDate, toDate, operatorengine.Id, "-1");
                List<NumberOfCallsByTime> calls = amount.ReportCallTrendses;
                foreach (var agt in calls)
                {
                    NumberOfCallsDoneModel.GetInstance().Add(new NumberOfCallsDone()
                    {
                        Day = Convert.ToDateTime(agt.Time.Replace(":", " ").Replace("h", ":00")),
                        OperatorId = operatorengine.Id,
                        GroupId = operatorengine.GroupId,
                        Calls = agt.AmountOfCalls,
                        Parked = agt.AmountOfParked,
                        Hold = agt.AmountOfHold,
                        Transferred = agt.AmountOfTransferred,
                        Consult = agt.AmountOfConsultTransferred,
                        AvgHold = agt.AvgHold
                    });
                }
            }

            return Task.CompletedTask;
        }
    }
}
