using System;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Quartz;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using Xunit;

namespace ValraNix.API.Tests.Jobs
{
    public class JobsTests
    {
        private static string NewId() => ObjectId.GenerateNewId().ToString();

        [Fact]
        public void RemoveOlderEventsKeepsEventsWithinDaysToKeep()
        {
            TestHost.Start();
            var db = TestHost.Db;
            // The retention in days is read from the stored configuration, not hard-coded.
            int days = db.SystemGeneralConfigurations.Find(c => true).First().daysToKeepEvents;
            string tenant = NewId();
            // One event lies a day past the limit and one a day inside it. Their own tenant lets
            // the test find exactly these.
            db.ConsoleEvent.InsertMany(new[]
            {
                new ConsoleEvent { Id = NewId(), TenantId = tenant, StartTime = DateTime.Today.AddDays(-days - 1) },
                new ConsoleEvent { Id = NewId(), TenantId = tenant, StartTime = DateTime.Today.AddDays(-days + 1) }
            });
            // A call id of their own: a web event of call 0 left behind would hide the LOGIN events (call 0) of other tests.
            db.ConsoleEventWeb.InsertMany(new[]
            {
                new ConsoleEventWeb { Id = NewId(), TenantId = tenant, CiscoCallId = 1, Start = DateTime.Today.AddDays(-days - 1) },
                new ConsoleEventWeb { Id = NewId(), TenantId = tenant, CiscoCallId = 1, Start = DateTime.Today.AddDays(-days + 1) }
            });

            // The job is run with a null context.
            new RemoveOlderEventsJob().Execute(null).Wait();

            // Times come back in UTC; ToLocalTime makes them comparable with the local
            // DateTime.Today.
            Assert.Equal(DateTime.Today.AddDays(-days + 1), db.ConsoleEvent.Find(e => e.TenantId == tenant).Single().StartTime.ToLocalTime());
            Assert.Equal(DateTime.Today.AddDays(-days + 1), db.ConsoleEventWeb.Find(e => e.TenantId == tenant).Single().Start.ToLocalTime());
        }

        [Fact]
        public void InProgressCheckerTurnsOnlyStuckGroupsIntoError()
        {
            var db = TestHost.Db;
            // Eleven minutes and one minute old fall on either side of the checker's cut-off.
            var stuck = new Group { Id = NewId(), SyncStatus = Group.SYNC_STATUS_IN_PROGRESS, LastSync = DateTime.UtcNow.AddMinutes(-11) };
            var running = new Group { Id = NewId(), SyncStatus = Group.SYNC_STATUS_IN_PROGRESS, LastSync = DateTime.UtcNow.AddMinutes(-1) };
            var fresh = new Group { Id = NewId() };
            db.Groups.InsertMany(new[] { stuck, running, fresh });

            new InProgressCheckerJob().Execute(null).Wait();

            Assert.Equal(Group.SYNC_STATUS_ERROR, GroupModel.GetInstance().GetGroup(stuck.Id).SyncStatus);
            Assert.Equal(Group.SYNC_STATUS_IN_PROGRESS, GroupModel.GetInstance().GetGroup(running.Id).SyncStatus);
        }

        [Fact]
        public void ScheduleCreatedThroughJobSchedulerFiresItsJobWithItsId()
        {
            var schedule = new BackupSchedule
            {
                Name = "nightly" + NewId(),
                frequency = "frequencyDaily",
                nextBackupDate = DateTime.UtcNow.AddHours(1),
                storeLocation = NewId()
            };
            schedule = BackupScheduleModel.GetInstance().AddSchedule(schedule);
            JobScheduler jobs = JobScheduler.GetInstance().Result;

            jobs.Create(schedule);
            // JobScheduler names the job Name + identifier in groupJobName and the trigger Name +
            // "Trigger" in groupName, and these keys must match them.
            var jobKey = new JobKey(schedule.Name + schedule.identifier, schedule.groupJobName);
            // The job appears with a delay; the loop waits up to 300 × 100 ms = 30 s.
            for (int i = 0; i < 300 && JobScheduler.scheduler.GetJobDetail(jobKey).Result == null; i++) Thread.Sleep(100);
            var trigger = (ICronTrigger)JobScheduler.scheduler.GetTrigger(new TriggerKey(schedule.Name + "Trigger", schedule.groupName)).Result;
            DateTime at = schedule.nextBackupDate.ToLocalTime();
            // A daily schedule fires at the local minute and hour of nextBackupDate, so 14:30
            // local gives "0 30 14 ? * *".
            Assert.Equal($"0 {at.Minute} {at.Hour} ? * *", trigger.CronExpressionString);

            // Fire the job that JobScheduler made now, by a trigger that (like its cron trigger) has a next fire time.
            JobScheduler.scheduler.ScheduleJob(TriggerBuilder.Create().ForJob(jobKey).StartNow()
                .WithSimpleSchedule(s => s.WithIntervalInHours(1).WithRepeatCount(1)).Build()).Wait();
            BackupSchedule fired = null;
            // storeLocation is a fresh id with no FTP behind it, so the run ends in FAIL_EXECUTED.
            // The loop waits up to 30 s for it.
            for (int i = 0; i < 300 && (fired = BackupScheduleModel.GetInstance().GetSchedule(schedule.Id)).status != JobErrorStatus.FAIL_EXECUTED; i++) Thread.Sleep(100);

            Assert.Equal(JobErrorStatus.FAIL_EXECUTED, fired.status);
            Assert.Equal("Error executing task: FTP not found for id", fired.statusDescription);
        }
    }
}
