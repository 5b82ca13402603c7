/*
 * A Quartz job that asks the health service whether Tomcat is up and stores the answer on the
 * first generic environment configuration, creating one if none exists.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using valranix.Services;
using log4net;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class IsTomcatRunningCheckerJob : IJob
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public Task Execute(IJobExecutionContext context)
        {
            var healthService = new HealthService();

            bool isTomcatRunning;
            // Any exception from the check counts as not running, so a flag is still written on
            // every run.
            try
            {
                isTomcatRunning = healthService.IsTomcatAtBoot();
            } catch (Exception)
            {
                isTomcatRunning = false;
            }
            

            var configList = GenericEnvironmentConfigurationModel.GetInstance().GetGenericEnvironmentConfigurations();

            // A null list and an empty list both lead to adding a new configuration that sets only
            // this flag.
            if (configList == null || configList.Count == 0)
            {
                GenericEnvironmentConfiguration configuration = new GenericEnvironmentConfiguration();
                configuration.IsTomcatRunning = isTomcatRunning;
                GenericEnvironmentConfigurationModel.GetInstance().Add(configuration);
            } else
            {
                // Only the first entry is updated; any further configurations keep their old flag.
                configList[0].IsTomcatRunning = isTomcatRunning;
                GenericEnvironmentConfigurationModel.GetInstance().Update(configList[0]);
            }


            return Task.CompletedTask;
        }
    }
}
