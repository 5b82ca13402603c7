/*
 * Wraps a Quartz scheduler in a lazily created singleton and turns application schedule entities
 * into Quartz jobs with cron triggers. GetInstance must be awaited first, because it fills the
 * static scheduler field that List, Delete, Reschedule and Create use. Create keys the job as Name
 * plus identifier in groupJobName and the trigger as Name plus "Trigger" in groupName. Reschedule
 * and Delete rebuild exactly these keys, so all of them must build keys the same way.
 * BuildSchedule turns the frequency suffix and nextBackupDate into a daily, weekly or monthly cron
 * schedule. The public methods are async void, so callers cannot await them, and each one logs its
 * exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

//For Log Data
using log4net;
using System.Reflection;
using ValraNix.API.Entities;

namespace ValraNix.API.Jobs
{
    public class JobScheduler
    {

        /// <summary>
        /// The logger is named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static StdSchedulerFactory SchedulerFactory;
        /// <summary>
        /// This stays null until GetInstance has run, and every GetInstance call assigns it again.
        /// </summary>
        public static IScheduler scheduler;

        private static JobScheduler instance;
        // Backup schedules say "frequencyDaily", job-sync schedules "daily"; both end with these.
        private static string Daily = "daily";
        private static string Weekly = "weekly";
        private static string Monthly = "monthly";

        /// <summary>
        /// The constructor is private, so only GetInstance creates the instance, and the factory is
        /// created only then.
        /// </summary>
        private JobScheduler() {
            SchedulerFactory = new StdSchedulerFactory();
        }
        public static async Task<JobScheduler> GetInstance() {
            if(instance == null) {
                instance = new JobScheduler();
            }

            scheduler = await SchedulerFactory.GetScheduler();

            return instance;
        }

        public async void List() {
            IReadOnlyCollection<string> jobGroupNames = await scheduler.GetJobGroupNames();

            try {
                foreach (string group in jobGroupNames) {
                    // GroupContains matches every group whose name contains this one, so a group
                    // whose name is part of another's also lists the other group's jobs.
                    GroupMatcher<JobKey> groupMatcher = Quartz.Impl.Matchers.GroupMatcher<JobKey>.GroupContains(group);

                    IReadOnlyCollection<JobKey> jobKeys = await scheduler.GetJobKeys(groupMatcher);

                    foreach (var jobKey in jobKeys) {
                        var detail = await scheduler.GetJobDetail(jobKey);

                        var triggers = await scheduler.GetTriggersOfJob(jobKey);
                        foreach (ITrigger trigger in triggers) {
                            log.Info(DateTime.UtcNow.ToString() + " - Job Key: " + group + "." + jobKey.Name + " with Description " + detail.Description + " with Trigger: " + trigger.Key.Name + " in Trigger group: " + trigger.Key.Group + " of type " + trigger.GetType().Name + " with State: " + await scheduler.GetTriggerState(trigger.Key));

                            // Quartz gives these times in UTC, and they are logged after
                            // conversion to local time. Each can be null, for example before the
                            // first fire or after the last one.
                            DateTimeOffset? nextFireTime = trigger.GetNextFireTimeUtc();

                            if (nextFireTime != null) {
                                log.Info(DateTime.UtcNow.ToString() + " - Next Fire Time: " + nextFireTime.Value.LocalDateTime.ToString());
                            }
                            DateTimeOffset? previousFireTime = trigger.GetPreviousFireTimeUtc();

                            if (previousFireTime != null) {
                                log.Info(DateTime.UtcNow.ToString() + " - Previous Fire Time: " + previousFireTime.Value.LocalDateTime.ToString());
                            }
                        }
                    }
                }
            } catch(Exception e) {
                log.Error("Exception: " + e.ToString());
            }
        }

        public async void Delete(Entities.Schedule schedule) {
            try {
                // The key must match the one Create built, or nothing is deleted.
                var jobKey = new JobKey(schedule.Name+schedule.identifier, schedule.groupJobName);

                await scheduler.DeleteJob(jobKey);
            } catch (Exception e) {
                log.Error("Exception: " + e.ToString());
            }
        }
        public async void Reschedule(Entities.Schedule schedule) {
            try {

                var cronSchedule = BuildSchedule(schedule);

                // The new trigger keeps the old trigger's identity, so later Reschedule calls find
                // it again under the same key.
                var trigger = TriggerBuilder.Create()
                    .WithIdentity(schedule.Name+"Trigger", schedule.groupName)
                    .StartNow()
                    .WithSchedule(cronSchedule)
                    .ForJob(schedule.Name+schedule.identifier, schedule.groupJobName)
                    .Build();

                var oldTrigger = new TriggerKey(schedule.Name+"Trigger", schedule.groupName);

                // RescheduleJob returns null when no trigger with the old key exists, which leads
                // to the failure log.
                if (await scheduler.RescheduleJob(oldTrigger, trigger) != null) {
                    log.Info(DateTime.UtcNow.ToString() + " - Rescheduling of Job: " + schedule.Name + " has been completed");
                } else {
                    log.Error(DateTime.UtcNow.ToString() + " - Rescheduling of Job: " + schedule.Name + " has failed");
                }

            } catch (Exception e) {
                log.Error("Exception: " + e.ToString());
            }
        }
        public async void Create(Entities.Schedule schedule) {
            try {
                // The scheduler is started here so that the trigger added below can fire.
                await scheduler.Start();

                var cronSchedule = BuildSchedule(schedule);

                IJobDetail job = null;
                JobBuilder builder = null;

                // These checks compare exact types, so a subclass of either entity gets no builder
                // and goes to the error branch.
                if(schedule.GetType() == typeof(Entities.BackupSchedule)) {
                    builder = JobBuilder.Create<BackupsJob>();
                }
                if(schedule.GetType() == typeof(Entities.JobSync)) {
                    builder = JobBuilder.Create<JobSyncJob>();
                }

                if (builder != null) {
                    job = builder
                    .WithIdentity(schedule.Name+schedule.identifier, schedule.groupJobName)
                    .UsingJobData("scheduleID", schedule.Id)
                    .Build();
                }

                if (job != null) {

                    var trigger = TriggerBuilder.Create()
                        .WithIdentity(schedule.Name+"Trigger", schedule.groupName)
                        .StartNow()
                        .WithSchedule(cronSchedule)
                        .ForJob(schedule.Name+schedule.identifier, schedule.groupJobName)
                        .Build();

                    await JobScheduler.scheduler.ScheduleJob(job, trigger);
                    log.Info(DateTime.UtcNow.ToString() + " - Scheduling of Job: " + schedule.Name+schedule.identifier +" has been created");
                } else {
                    log.Error(DateTime.UtcNow.ToString() + " - Scheduling of Job: " + schedule.Name+schedule.identifier +" hasn't been created because it did not exit");
                }
            } catch (Exception e) {
                log.Error("Exception: " + e.ToString());
            }
        }

        private CronScheduleBuilder BuildSchedule(Entities.Schedule schedule) {
            CronScheduleBuilder result = null;
            // The cron fields come from the local wall-clock time. For example, a next run on a
            // Tuesday at 14:30 with "frequencyWeekly" fires every Tuesday at 14:30, and "monthly"
            // with a next run on the 15th fires on the 15th of each month at 14:30.
            DateTime nextRun = schedule.nextBackupDate.ToLocalTime();

            // The suffix match ignores case and is tried in the order daily, weekly, monthly.
            if (schedule.frequency != null && schedule.frequency.EndsWith(Daily, StringComparison.OrdinalIgnoreCase)) {
                log.Info("The first task will be at: " + nextRun.Hour + ":" + nextRun.Minute);
                result = CronScheduleBuilder.DailyAtHourAndMinute(nextRun.Hour, nextRun.Minute);
            } else if (schedule.frequency != null && schedule.frequency.EndsWith(Weekly, StringComparison.OrdinalIgnoreCase)) {
                log.Info("The first weekly task will be at: " + nextRun.Hour + ":" + nextRun.Minute);
                result = CronScheduleBuilder.WeeklyOnDayAndHourAndMinute(nextRun.DayOfWeek, nextRun.Hour, nextRun.Minute);
            } else if (schedule.frequency != null && schedule.frequency.EndsWith(Monthly, StringComparison.OrdinalIgnoreCase)) {
                log.Info("The first monthly task will be at: " + nextRun.Hour + ":" + nextRun.Minute);
                result = CronScheduleBuilder.MonthlyOnDayAndHourAndMinute(nextRun.Day, nextRun.Hour, nextRun.Minute);
            }

            // This is null when frequency is null or ends with none of the three words.
            return result;
        }
    }
}
