/*
 * Quartz job that takes daysToKeepEvents from the general system configuration and passes that one
 * value to the removal methods for web console events and for console events, in that order.
 */
using log4net;
using Quartz;
using System.Reflection;
using System.Threading.Tasks;
using ValraNix.API.Models;
using System.Linq;

namespace ValraNix.API.Jobs
{
    public class RemoveOlderEventsJob : IJob
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Task Execute(IJobExecutionContext context)
        {
            var systemConfigurations = SystemGeneralConfigurationsModel.GetInstance().GetAll();
            // Requires at least one configuration row, because First throws on an empty list; any
            // rows after the first are ignored.
            var config = systemConfigurations.First();
            ConsoleEventWebModel.GetInstance().RemoveConsoleEventWebSinceDays(config.daysToKeepEvents);
            ConsoleEventModel.GetInstance().RemoveConsoleEventSinceDays(config.daysToKeepEvents);
            
            return Task.CompletedTask;
        }
    }
}
