/*
 * Runs "which" for domremove.sh through the process executor and logs the returned text at debug
 * level.
 */
using ValraNix.API.Entities;
using valranix.Services;
using log4net;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class RemoveDuplicatesJob : IJob
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Task Execute(IJobExecutionContext context)
        {
        
                var execution = new SOProcessExecutor();
                // The returned string is only logged; nothing else here acts on it.
                String domainsToRemove = execution.execute("which", "domremove.sh", true, null, false);
                log.Debug("Domains to remove " + domainsToRemove);
                return Task.CompletedTask;
           
        }
    }
}
