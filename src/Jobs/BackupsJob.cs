/*
 * Quartz job that runs one backup schedule. In a high-availability setup it runs only on a node
 * that is master or primary on the load balancer; outside such a setup it always runs. The
 * schedule is found through the "scheduleID" entry in the job data map, and its FTP target comes
 * from storeLocation. BackupService then creates the archive, and a BackupTaken record is added
 * when it reports success. The schedule's next fire time and any status change are written back at
 * the end.
 */
using System;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using log4net;
using Quartz;
using System.Reflection;
using ValraNix.API.Services;

namespace ValraNix.API.Jobs
{
    public class BackupsJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public Task Execute(IJobExecutionContext context)
        {
            // Backup job must execute in master or in back up
            bool partOfHa = HighAvailabilityService.IsPartOfHa();

            if(partOfHa)
            {               
                bool isMaster = HighAvailabilityService.IsMaster();
                bool isPrimaryOnLoadBalancer = HighAvailabilityService.IsPrimaryOnLoadBalancer();
                log.Debug("[BackupJob][HA] isPrimaryOnLoadBalancer: " + isMaster.ToString());

                // Both flags are already computed, so the non-short-circuit | means either role is
                // enough; a node that is neither skips the backup without logging anything.
                if ( isMaster | isPrimaryOnLoadBalancer)
                {
                    log.Debug("[BackupJob][HA] Executing Backup Job");
                    // Backup job must be executed
                    executeBackupJob(context);
                }
            }
            else
            {
                log.Debug("[BackupJob] Executing Backup Job");
                executeBackupJob(context);
            }

            // All work runs synchronously, so the returned task is already complete.
            return Task.CompletedTask;
        }

        private static void executeBackupJob(IJobExecutionContext c)
        {

            log.Debug("Job " + c.JobDetail.Key?.ToString() +" executed at: " + c.NextFireTimeUtc.ToString());
            JobDataMap jobDataMap = c.JobDetail.JobDataMap;
            // The scheduleID entry must be set when the job is scheduled; if no schedule matches,
            // nothing runs and nothing is saved.
            string scheduleId = jobDataMap.GetString("scheduleID");
            BackupSchedule backupScheduleItem = BackupScheduleModel.GetInstance().GetSchedule(scheduleId);

            if (backupScheduleItem != null)
            {
                // Set before the backup attempt, so the stored schedule shows the next run even
                // when the backup fails or the FTP entry is missing.
                backupScheduleItem.nextBackupDate = c.NextFireTimeUtc.Value.UtcDateTime;
                FTP ftp = FTPModel.GetInstance().GetFTP(backupScheduleItem.storeLocation);

                if (ftp != null)
                {
                    String date = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
                    // With a schedule Name of "Nightly" the prefix is "Nightly_", and the recorded
                    // file becomes "Nightly_" plus the local-time stamp plus ".zip".
                    string nameBackupFolder = backupScheduleItem.Name + "_";
                    try
                    {
                        log.Debug("Starting backup ");
                        bool backupOk = BackupService.createBackup(nameBackupFolder, ftp, date);
                        // When createBackup returns false without throwing, status and description
                        // keep their previous values and no BackupTaken is added.
                        if (backupOk)
                        {
                            log.Debug("Backup ok ");
                            BackupTaken backupTaken = new BackupTaken();
                            backupScheduleItem.status = JobErrorStatus.SUCCESSFULLY_EXECUTED;
                            backupScheduleItem.statusDescription = "-";
                            backupTaken.Name = nameBackupFolder + date + ".zip";
                            backupTaken.FtpId = ftp.Id;
                            log.Info("Adding new taken backup with schedule backup Id: " + backupScheduleItem.Name);
                            BackupTakenModel.GetInstance().AddBackupTaken(backupTaken);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error executing task backup: " + e);
                        backupScheduleItem.status = JobErrorStatus.FAIL_EXECUTED;
                        backupScheduleItem.statusDescription = "Error executing task backup: " + e.Message;
                    }
                }
                else
                {
                    backupScheduleItem.status = JobErrorStatus.FAIL_EXECUTED;
                    backupScheduleItem.statusDescription = "Error executing task: FTP not found for id";
                    log.Error("Error executing backup, FTP not found for id: " + backupScheduleItem.storeLocation + " Job: " + c.JobDetail.Key?.ToString() + " executed at: " + c.NextFireTimeUtc.ToString());
                }
            }
            // Reached for every schedule that was found, whether the backup succeeded, failed or
            // had no FTP entry, so nextBackupDate and any status change are persisted.
            if (backupScheduleItem != null)
            {
                BackupScheduleModel.GetInstance().UpdateSchedule(backupScheduleItem.Id, backupScheduleItem, true);
            }
        }
    }
}
