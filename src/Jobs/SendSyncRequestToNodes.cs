/*
 * Quartz job that reads a middle-layer address and a server hash from its job data, logs them and
 * passes them to ConsoleServerClient.SocketSendReceive.
 */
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
            string middleLayerAddress = dataMap.GetString("MiddleLayerAddress");
            string serverHash = dataMap.GetString("serverHash");
            Logger.Debug("MiddleLayerAddress: " + middleLayerAddress + ", serverHash: " + serverHash);
            Logger.Debug("SocketSendReceive to: " + middleLayerAddress + ", serverHash: " + serverHash);
            // The port is fixed at 6789, and the payload is the hash with a semicolon appended, so
            // a hash of abc is sent as abc;.
            ConsoleServerClient.SocketSendReceive(middleLayerAddress, 6789, serverHash + ";");
            return Task.CompletedTask;
        }
    }
}
