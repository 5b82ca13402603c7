using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Quartz;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using ValraNix.API.Services;
using Xunit;
using static ValraNix.API.Tests.Admin.AdminTestServers;

namespace ValraNix.API.Tests.Admin
{
    public class BackupScheduleTests
    {
        private static object Schedule(string name, string location, DateTime next, string frequency = "frequencyDaily") =>
            new { Name = name, storeLocation = location, frequency, startDate = next.Date, nextBackupDate = next };

        private static ICronTrigger TriggerOf(BackupSchedule s) =>
            (ICronTrigger)JobScheduler.scheduler.GetTrigger(new TriggerKey(s.Name + "Trigger", s.groupName)).Result;

        [Fact]
        public void ScheduledBackupPutsItsZipOnTheFtpLocationAndRecordsIt()
        {
            string token = AdminToken();
            string ftpId = SavedFtpId(FtpLocation(NewName("ftp")));
            string name = NewName("nightly");
            // The next date is an hour ahead so the cron trigger itself cannot fire during the
            // test. Only FireNow runs the job.
            var (status, body) = Send(HttpMethod.Post, "api/backupschedule", Schedule(name, ftpId, DateTime.UtcNow.AddHours(1)), token);
            Assert.Equal(200, status);
            BackupSchedule schedule = BackupScheduleModel.GetInstance().GetSchedule((string)JObject.Parse(body)["Id"]);
            Assert.True(FTPModel.GetInstance().GetFTP(ftpId).hasSchedule);

            FireNow(schedule, () => BackupScheduleModel.GetInstance().GetSchedule(schedule.Id).status);

            // The listing is fetched without a token.
            JObject view = JArray.Parse(Send(HttpMethod.Get, "api/backupschedule").body).Cast<JObject>().Single(v => (string)v["Id"] == schedule.Id);
            Assert.Equal(("SUCCESSFULLY_EXECUTED", "-"), ((string)view["status"], (string)view["statusDescription"]));
            BackupTaken taken = TestHost.Db.BackupTaken.Find(b => b.FtpId == ftpId).Single();
            // The name is the schedule name, an underscore and a yyyy-MM-dd-HHmmss stamp, e.g.
            // nightly…_2026-01-01-000000.zip.
            Assert.Matches("^" + name + @"_\d{4}-\d{2}-\d{2}-\d{6}\.zip$", taken.Name);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(FtpBackups, taken.Name)))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "mongo/BackupSchedules.json");
                Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("settings/"));
            }
        }

        [Fact]
        public void SchedulesAreListedSearchedRescheduledAndRemovedWithTheirJobs()
        {
            string token = AdminToken();
            // An id that names no saved location is still accepted as a store location.
            string ftpId = NewName("");
            string name = NewName("weekly");
            // Tomorrow at 03:00 UTC, so the schedule's own trigger cannot fire while the test
            // runs.
            DateTime next = DateTime.UtcNow.Date.AddDays(1).AddHours(3);
            BackupSchedule schedule = JObject.Parse(Send(HttpMethod.Post, "api/backupschedule", Schedule(name, ftpId, next), token).body).ToObject<BackupSchedule>();
            // Another schedule may use neither the same name nor the same location.
            Assert.Equal(400, Send(HttpMethod.Post, "api/backupschedule", Schedule(name, NewName(""), next), token).status);
            Assert.Equal(400, Send(HttpMethod.Post, "api/backupschedule", Schedule(NewName("other"), ftpId, next), token).status);
            // The search body is the bare name, sent as a JSON string.
            Assert.Single(JArray.Parse(Send(HttpMethod.Post, "api/backupschedule/search", name).body));
            Assert.Equal(name, (string)JObject.Parse(Send(HttpMethod.Get, "api/backupschedule/" + schedule.Id).body)["Name"]);
            Assert.NotNull(TriggerOf(schedule));

            string renamed = NewName("renamed");
            var changed = new { schedule.Id, Name = renamed, storeLocation = ftpId, frequency = "frequencyWeekly", startDate = next.Date, nextBackupDate = next.AddHours(2) };
            Assert.Equal(200, Send(HttpMethod.Put, "api/backupschedule/" + schedule.Id, changed).status);
            BackupSchedule stored = BackupScheduleModel.GetInstance().GetSchedule(schedule.Id);
            Assert.Equal(JobErrorStatus.RESCHEDULED_PENDING_EXECUTION, stored.status);
            DateTime at = next.AddHours(2).ToLocalTime();
            // Quartz counts days of the week from 1 for Sunday, while DayOfWeek counts from 0,
            // hence the + 1. For example, 05:00 local on a Wednesday gives "0 0 5 ? * 4". The hour
            // is local because the expected trigger is built from local time.
            string weekly = $"0 {at.Minute} {at.Hour} ? * {(int)at.DayOfWeek + 1}";
            // Rescheduling is not finished when the PUT returns, so this polls for up to 5 s.
            for (int i = 0; i < 50 && TriggerOf(stored)?.CronExpressionString != weekly; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(weekly, TriggerOf(stored).CronExpressionString);
            // schedule still holds the old name, so this checks that the trigger under the old
            // name is gone.
            Assert.Null(TriggerOf(schedule));

            Assert.Equal(200, Send(HttpMethod.Delete, "api/backupschedule/" + schedule.Id).status);
            // Deleting a schedule that no longer exists gives 400.
            Assert.Equal(400, Send(HttpMethod.Delete, "api/backupschedule/" + schedule.Id).status);
            for (int i = 0; i < 50 && TriggerOf(stored) != null; i++) System.Threading.Thread.Sleep(100);
            Assert.Null(TriggerOf(stored));
        }

        [Fact]
        public void BackupThatCannotBeSentIsRecordedAsFailed()
        {
            AdminToken();
            // Nothing listens on port 1, so the upload fails. The location has no user name or
            // password.
            var closed = new FTP { Id = ObjectId.GenerateNewId().ToString(), Name = NewName("down"), HostName = "127.0.0.1", Port = 1, Path = "//" };
            TestHost.Db.FTP.InsertOne(closed);
            // The schedule is stored and its job created directly, past the controller and its
            // checks.
            var schedule = BackupScheduleModel.GetInstance().AddSchedule(new BackupSchedule
                { Name = NewName("failing"), frequency = "frequencyDaily", nextBackupDate = DateTime.UtcNow.AddHours(1), storeLocation = closed.Id });
            JobScheduler.GetInstance().Result.Create(schedule);

            FireNow(schedule, () => BackupScheduleModel.GetInstance().GetSchedule(schedule.Id).status);

            BackupSchedule failed = BackupScheduleModel.GetInstance().GetSchedule(schedule.Id);
            Assert.Equal(JobErrorStatus.FAIL_EXECUTED, failed.status);
            Assert.StartsWith("Error executing task backup: Backup " + schedule.Name + "_", failed.statusDescription);
            // A failed upload records no BackupTaken.
            Assert.Equal(0, TestHost.Db.BackupTaken.CountDocuments(b => b.FtpId == closed.Id));
        }

        [Fact]
        public void BackupGoesToAnSftpLocationToo()
        {
            TestHost.Start();
            FTP sftp = FTPModel.GetInstance().GetFTP(SavedFtpId(SftpLocation(NewName("sftp"), SftpFingerprint)));
            string name = NewName("sftp");

            // The file is named prefix + stamp + ".zip", as the next line expects.
            Assert.True(BackupService.createBackup(name + "_", sftp, "2026-01-01-000000"));
            Assert.True(File.Exists(Path.Combine(SftpBackups, name + "_2026-01-01-000000.zip")));
        }

        [Fact]
        public void NextBackupDateFollowsTheFrequencyWhenAScheduleIsChanged()
        {
            // start is midnight ten days ago, and past is 01:00 on that day.
            DateTime now = DateTime.Now;
            DateTime start = now.Date.AddDays(-10);
            DateTime past = start.AddHours(1);   // the stored next date has passed
            Func<string, DateTime> next = f => BackupScheduleModel.calculateNextBackupDate(f, start, past, TimeSpan.Zero, false);

            // Daily lands on today at the stored time of day, even when that hour has already
            // passed today.
            Assert.Equal(now.Date.AddHours(1), next("frequencyDaily"));
            // start + 7 days is three days back, so weekly steps on to start + 14 days.
            Assert.Equal(start.AddDays(14).AddHours(1), next("frequencyWeekly"));
            Assert.Equal(start.AddMonths(1).AddHours(1), next("frequencyMonthly"));
            // After a run the job passes Quartz's next fire time on as it is.
            DateTime future = now.Date.AddDays(3).AddHours(1);
            Assert.Equal(future, BackupScheduleModel.calculateNextBackupDate("frequencyDaily", start, future, TimeSpan.Zero, true));
            // JobSync frequencies are named "daily" and so on, not "frequencyDaily".
            Assert.Equal(future, JobSyncModel.calculateNextBackupDate("daily", start, future, TimeSpan.Zero, true));
        }
    }
}
