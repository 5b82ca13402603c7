/*
 * Quartz job that revalidates each stored configuration. It passes the three AXL servers, the
 * credentials, the three CUCM NAT addresses and the id to CallManagerService. When an address
 * comes back, it saves that address and the service's axlVersion through ConfigurationModel;
 * otherwise the stored configuration is left unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using log4net;
using Quartz;

namespace ValraNix.API.Jobs
{
    public class RollOverCUCMPolicy : IJob
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Task Execute(IJobExecutionContext context)
        {
            CallManagerService callManagerService;
            string ipToUseForAxlCUCM;
            IList<Configuration> configurations = ConfigurationModel.GetInstance().GetConfigurations();

            foreach (Configuration config in configurations)
            {
                // A fresh service for each configuration means the axlVersion read below comes
                // from the instance that validated this configuration.
                callManagerService = new CallManagerService();
                ipToUseForAxlCUCM = callManagerService.validateAxlAndCUCMConfig(
                    config.AxlServer1,
                    config.AxlServer2,
                    config.AxlServer3,
                    config.AxlServiceUsername,
                    config.AxlServicePassword,
                    config.CucmNatAddress,
                    config.CucmNatAddress2,
                    config.CucmNatAddress3,
                    config.Id);
                // A null, empty or whitespace-only result skips the save for this configuration,
                // and the loop moves on to the next one.
                if (!string.IsNullOrWhiteSpace(ipToUseForAxlCUCM))
                {
                    config.IpToUseForAxlCUCM = ipToUseForAxlCUCM;
                    config.AxlVersion = callManagerService.axlVersion;

                    ConfigurationModel.GetInstance().UpdateConfigurationFromMigration(config.Id, config);
                }

            }

            return Task.CompletedTask;
        }
    }
}
