/*
 * Starts a background load test over HTTP. A POST to the route runs fifteen rounds, and each round
 * starts one thread that writes call event records and one that runs a MySQL query. The endpoint
 * returns Ok as soon as all thirty threads are started, without waiting for them to finish.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using ValraNix.API.Services;

namespace ValraNix.API.Controllers
{
   public class MongoStressSimulator : BaseController
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        [HttpPost]
        [Route("api/mongoStress/")]
        public async System.Threading.Tasks.Task<IActionResult> StartSimulation()
        {
            log.Debug("启动模拟任务");
            // The awaited method has no awaits of its own, so it runs synchronously and result is
            // always Ok.
            IActionResult result = await Simulates();
            return result;
        }
        public async System.Threading.Tasks.Task<IActionResult> Simulates()
        {
            log.Debug("模拟900号坐席登出，登入场景 - Begin");
            try
            {
                // Fifteen rounds give fifteen DoingCalls threads and fifteen SearchingMysql
                // threads, all competing for the two static locks in StressSimulationTasks.
                for (int i = 0; i < 15; i++)
                {
                    log.Debug("开始 第 " + i + "次循环");

                    Thread callsThread = new Thread(StressSimulationTasks.DoingCalls);
                    callsThread.Start();

                    log.Debug("结束 第 " + i + "次循环");

                    Thread mysqlSearchThread = new Thread(StressSimulationTasks.SearchingMysql);
                    mysqlSearchThread.Start();
                }
            }
            catch (Exception e)
            {
                // Only errors raised while creating or starting threads reach here; failures
                // inside a started thread never come back to this catch.
                log.Error("Exception: " + e);
            }

            return (Ok());
        }
    }
}
