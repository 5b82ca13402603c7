/*
 * Keeps license state in sync. When the ping check succeeds, it totals tenant credits and runs
 * license synchronization with that total. It then refreshes license info and requests a volume
 * license with the key and contact fields held statically on the license service. It always then
 * runs a license check and, on success, sends a license-modified notice to the web side.
 */
using System;
using System.Reflection;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using mirovik.license.core.data;
using log4net;
using Quartz;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class LicenseSynchronzationJob : IJob
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public Task Execute(IJobExecutionContext context)
        {
            // Reading .Result blocks until the ping task finishes.
            var networkStatus = LicenseService.Current().CheckForPingConnectionAsync();
            if (networkStatus.Result)
            {
                var tenants = TenantModel.GetInstance().GetTenants();
                int defaultAgents = 0;

                // Sums credits across all tenants, e.g. tenants with 5 and 3 credits give 8.
                foreach (var t in tenants)
                {
                    defaultAgents += t.Credits;
                }

                LicenseService.Current().RunLicenseSynchronization(defaultAgents);

                // Fill license info with check https request then ping
                LicenseService.Current().GetLicenseInfo();

                // These static fields are read after the info call above, which fills them.
                LicenseService.LicenseRequest request = new LicenseService.LicenseRequest();
                request.FirstName = LicenseService.firstName;
                request.LastName = LicenseService.lastName;
                request.Email = LicenseService.email;
                request.Organization = LicenseService.organization;
                try
                {
                    var result = LicenseService.Current().GenerateVolumeLicenseAsync(LicenseService.licenseKey, request);
                    log.Info($"SendVolumeLicenseRequest {result}");
                }
                catch (Exception ex)
                {
                    log.Error("SendVolumeLicenseRequest error");
                }
            }

            // Runs whether or not the ping succeeded, so a license check happens even offline.
            try
            {
                // Check the license then if there is an update license detected, we will notify webaco for logout the connected users
                var checkLicenseState = LicenseService.Current().LicenseCheck();
                if (LicenseStatus.Success.Equals(checkLicenseState))
                {
                    log.Debug("Send rest sync to web because license has been changed");
                    WebSelvedexService.SendRestToWebSync(Constants.LICENSE_MODIFIED, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check is logged and swallowed, so the job still
                // completes.
                log.Error("LicenseCheck error");
            }
            
            return Task.CompletedTask;
        }
    }
}
