using Quartz;
using System.Reflection;
using log4net;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class SendSyncRequestToNodes : IJob
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Task Execute(IJobExecutionContext context)
        {
            JobDataMap dataMap = context.JobDetail.JobDataMap;
            string MiddleLayerAddress = dataMap.GetString("MiddleLayerAddress");
            string serverHash = dataMap.GetString("serverHash");
            Logger.Debug("MiddleLayerAddress: " + MiddleLayerAddress + ", serverHash: " + serverHash);
            Logger.Debug("SocketSendReceive to: " + MiddleLayerAddress + ", serverHash: " + serverHash);
            ConsoleServerClient.SocketSendReceive(MiddleLayerAddress, 6789, serverHash + ";");
            return Task.CompletedTask;
        }
    }
}
