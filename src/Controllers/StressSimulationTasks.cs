/*
 * Holds the work run on the stress endpoint's threads. The static constructor builds one
 * connection string and one shared MySQLService before either method first runs. DoingCalls
 * repeatedly writes a single call event record through ConsoleEventWebModel, and SearchingMysql
 * opens, queries and closes the shared service. Each method takes its own static lock, so calls to
 * the same method run one after another rather than at the same time.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using valranix.Services;
using log4net;
using MySql.Data.MySqlClient;
using System;
using System.Threading;

namespace ValraNix.API.Controllers
{
    public static class StressSimulationTasks
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static string conStr;
        private static  MySqlConnection conn;
        private static string conDb;//数据库名字
        private static  string conHost;
        private static  string conPort;
        private static  string conUser;
        private static  string conPass;   
        private static valranix.Services.MySQLService mysql;
        private static string conString;
        private static string all = "";

        static StressSimulationTasks()
        {
            conDb = "database_name";
            conHost = "db.example";
            conPort = "3306";
            conUser = "db_user";
            conPass = "<password>";
            // The string is a semicolon-separated list of key=value pairs built from the fields
            // above, and MySQLService receives it along with the port and user.
            conString = "database=" + conDb + ";password=" + conPass + ";server=" + conHost + ";port=" + conPort + ";user id=" + conUser + ";";
            mysql = new valranix.Services.MySQLService(conString, conPort, conUser);
        }

        /// <summary>
        /// 开启线程组执行通话，写console_event_web表
        /// </summary>
        public static void DoingCalls()
        {
                        // Every DoingCalls thread locks the same static string, so only one writes
                        // at a time. With fifteen threads each holding the lock for at least 3.5
                        // seconds, the last one finishes no sooner than about 52.5 seconds after
                        // the first starts.
                        lock (all)//适用于中对 同一个对象进行操作的线程
            {
                int count = 0;//运行次数

                ConsoleEventWeb model = new ConsoleEventWeb();
                // Next excludes its upper bound, so the id falls between 100000 and 999999.
                model.CiscoCallId = new Random().Next(100000, 1000000); //随机整数
                model.OperatorId = Guid.NewGuid().ToString();
                model.CalledAddress = "900";  // 默认被叫号码坐席号码
                model.CallingAddress = "900";
                model.EventName = "StartRealtimeCdrEvent";
                log.Debug("爆炸－DoingCalls-ciscoCallId=" + model.CiscoCallId);

                // The count runs from 0 to 6, giving seven writes, and the same model object is
                // reused each time, so every write carries the same call id and operator id.
                while (count < 7)
                {
                    log.Debug("爆炸－DoingCalls-ciscoCallId=" + model.CiscoCallId);
                    log.Debug("爆炸－DoingCalls---=" + model.OperatorId);

                    ConsoleEventWebModel.GetInstance().AddConsoleEventWeb(model, "900");

                    // The sleep happens inside the lock, so waiting threads stay blocked during
                    // each 500 ms pause.
                    Thread.Sleep(500);
                    count++;

                }

            }

        }

        public static void SearchingMysql()
        {
            string sql = "xxx";
            // Locking the one shared service object stops threads from mixing up each other's
            // open, query and close steps.
            lock (mysql)//适用于中对 同一个对象进行操作的线程
            {
                try
                {
                    mysql.OpenConnection();
                    mysql.executeQuery(sql);
                    // If opening the connection or running the query throws, this close is skipped
                    // and control goes straight to the catch.
                    mysql.CloseConnection();
                }
                catch (Exception e)
                {
                    // A thread's exception would end the program: the failed search is logged instead.
                    log.Error("SearchingMysql failed: " + e);
                }
            }
        }
    }
}
