/*
 * Runs one stored job record each time Quartz fires it. The record is found by the schedule id
 * kept in the job's data map. The job then either calls the restart shell service or starts the
 * record's file as a process. Status, status text and next fire time are written back through the
 * model. Under high availability only a master or load-balancer-primary node runs it, while a node
 * outside high availability always does.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using log4net;
using Quartz;
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class JobSyncJob : IJob
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /**
         * * Within high availability this job is only executed on the master or on the primary container
         */
        public Task Execute(IJobExecutionContext context)
        {
            // Stays false outside high availability, where it is not used.
            bool isPrimaryOnLoadBalancer = false;
            if (HighAvailabilityService.IsPartOfHa())
            {
                bool isMaster = HighAvailabilityService.IsMaster();
                isPrimaryOnLoadBalancer = HighAvailabilityService.IsPrimaryOnLoadBalancer();
                log.Debug("-> Is this SELVEDEX master: " + isMaster.ToString());
                // Both checks have already run, so the non-short-circuit operator changes nothing.
                // A node that is neither master nor primary skips the run without logging it.
                if (isMaster | isPrimaryOnLoadBalancer)
                {
                    log.Debug("-> This SELVEDEX is master or primary, so it will run the 'JobSyncJob'");
                    Run(context);
                }
            } else
            {
                log.Debug("-> This SELVEDEX is not part of high availability, so it will run the 'JobSyncJob'");
                Run(context);
            }

            // All work happens synchronously above, so a completed task is returned.
            return Task.CompletedTask;
        }

        private static void Run(IJobExecutionContext c)
        {
            JobSync jobSync = null;
            string scheduleId = "";
            log.Debug("Job '" + c.JobDetail.Key + "' was shoot at " + c.NextFireTimeUtc.ToString());

            var data = c.JobDetail.JobDataMap;
            // The 'scheduleID' entry has to be set when the job is scheduled, since it is the only
            // key used to find the record.
            scheduleId = data.GetString("scheduleID");

            jobSync = JobSyncModel.GetInstance().GetJobSync(scheduleId);
            // If no record matches, nothing is updated or saved.
            if (jobSync == null)
            {
                return;
            }

            // Reading .Value needs the trigger to have a next fire time, or it throws.
            jobSync.nextBackupDate = c.NextFireTimeUtc.Value.UtcDateTime;

            // The restart type is checked first, so a file on such a record is never run.
            if (jobSync.jobType == JobType.RestartTomcat)
            {
                bool restarted = ShellServices.RestartTomcat();
                jobSync.status = restarted ? JobErrorStatus.SUCCESSFULLY_EXECUTED : JobErrorStatus.FAIL_EXECUTED;
                jobSync.statusDescription = restarted ? "Job executed successfully" : "Restart failed";
            }
            else if (jobSync.file != null && !jobSync.file.Equals(""))
            {
                try
                {
                    string result = "";
                    using (Process p = new Process())
                    {
                        // The file path is started directly with no arguments. Shell execute is
                        // off, so it must be an executable.
                        p.StartInfo.FileName = jobSync.file;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.UseShellExecute = false;
                        p.Start();
                        // Standard error is drained asynchronously while standard output is read.
                        // Reading both streams synchronously one after the other can block if the
                        // child fills the error pipe.
                        var error = p.StandardError.ReadToEndAsync();
                        result += p.StandardOutput.ReadToEnd();
                        // Waiting on the task appends standard error after standard output.
                        result += error.Result;
                        // Both streams are drained before waiting for exit, so the child cannot
                        // stall on a full pipe.
                        p.WaitForExit();
                    }
                    if (result != null)
                    {
                        // Removes anything between angle brackets, e.g. "<b>ok</b>" becomes "ok".
                        result = Regex.Replace(result, @"<[^>]*>", String.Empty);
                    }

                    // Success means the process started and ended without an exception. The exit
                    // code and output play no part.
                    jobSync.status = JobErrorStatus.SUCCESSFULLY_EXECUTED;
                    jobSync.statusDescription = "Job executed successfully";
                    log.Info("Job run successfully");
                }
                catch (Exception e)
                {
                    // Reached when, for example, the process cannot be started from the given
                    // path.
                    jobSync.status = JobErrorStatus.FAIL_EXECUTED;
                    jobSync.statusDescription = "Exception -> (" + e.Message + ") - Execution file not found found";
                    log.Error("Exception -> (" + e.Message + ") - Executing job '" + c.JobDetail.Key + "' for the " + c.NextFireTimeUtc.ToString());
                }
            }
            else
            {
                // Covers a null or empty file on a record that is not the restart type.
                jobSync.status = JobErrorStatus.FAIL_EXECUTED;
                jobSync.statusDescription = "Execution file not found found";
                log.Error("No file to run for the job '" + c.JobDetail.Key + "' for the " + c.NextFireTimeUtc.ToString());
            }

            // Every path that found a record ends here, saving its status together with the next
            // fire time set above.
            JobSyncModel.GetInstance().UpdateJobSync(jobSync.Id, jobSync, true);
           
        }
    }
}
