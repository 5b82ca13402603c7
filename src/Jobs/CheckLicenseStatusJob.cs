/*
 * Quartz job that runs a license check and, when the result is not VALID, posts an empty JSON body
 * to the WebSync license update endpoint.
 */
using ValraNix.API.Services;
using mirovik.license.core.data;
using log4net;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class CheckLicenseStatusJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                LicenseStatus currentStatus = LicenseStatus.VALID;
                LicenseStatus newLicenseStatus = LicenseService.Current().LicenseCheck();
                

                // currentStatus is fixed to VALID, so the notification goes out on every run whose
                // check returns any other status, not only when the status changes.
                if(!currentStatus.Equals(newLicenseStatus))
                {
                    log.Debug("The LicenseStatus has change");
                    WebSelvedexService.SendRestToWebSync("<<WebSync>>/api/license/update", "{}");
                }              
            }
            catch (Exception)
            {
                // Exceptions from the check or the REST call are reduced to this fixed message and
                // swallowed, so the job still completes normally.
                log.Error("Something has happened checking the Licese Status");
            }
            return Task.CompletedTask;
        }
       
    }
}
