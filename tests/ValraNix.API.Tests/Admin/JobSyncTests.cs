using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Xunit;
using static ValraNix.API.Tests.Admin.AdminTestServers;

namespace ValraNix.API.Tests.Admin
{
    public class JobSyncTests
    {
        /// <summary>
        /// JobSync frequencies are named "daily" and so on, unlike the backup schedules'
        /// "frequencyDaily".
        /// </summary>
        private static object Job(string name, string file, DateTime next, JobType jobType = JobType.ExecuteFile) =>
            new { Name = name, jobType, file, frequency = "daily", startDate = next.Date, nextBackupDate = next };

        private static JobSync RunNow(string name, string file, string token, JobType jobType = JobType.ExecuteFile)
        {
            // The next date is an hour ahead so that only FireNow runs the job.
            var (status, body) = Send(HttpMethod.Post, "api/jobsync", Job(name, file, DateTime.UtcNow.AddHours(1), jobType), token);
            Assert.Equal(200, status);
            JobSync job = JobSyncModel.GetInstance().GetJobSync((string)JObject.Parse(body)["Id"]);
            FireNow(job, () => JobSyncModel.GetInstance().GetJobSync(job.Id).status);
            return JobSyncModel.GetInstance().GetJobSync(job.Id);
        }

        [Fact]
        public void JobSyncScheduleRunsItsFileAndShowsItsStatus()
        {
            string token = AdminToken();
            string dir = System.IO.Directory.CreateTempSubdirectory("valranix-jobsync").FullName;
            string script = Path.Combine(dir, "job.sh");
            // The script writes more to standard error than a pipe holds before it ends.
            File.WriteAllText(script, "#!/bin/sh\nhead -c 100000 /dev/zero | tr '\\0' e >&2\necho ran > " + Path.Combine(dir, "out.txt") + "\n");
            // Without the execute bit the script could not be started as a program.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string name = NewName("job");

            JobSync ran = RunNow(name, script, token);

            Assert.Equal("ran\n", File.ReadAllText(Path.Combine(dir, "out.txt")));
            JObject view = JObject.Parse(Send(HttpMethod.Get, "api/jobsync/" + ran.Id).body);
            Assert.Equal(("SUCCESSFULLY_EXECUTED", "Job executed successfully"), ((string)view["status"], (string)view["statusDescription"]));
        }

        [Fact]
        public void RestartTomcatScheduleAsksTheWebServiceToRestart()
        {
            const string received = "http://127.0.0.1:18080/received";
            // The listener on port 18080 returns every request it has received. Counting them
            // first lets the test pick out, by index, the one this run adds.
            int before = JArray.Parse(TestHost.Client.GetStringAsync(received).Result).Count;

            JobSync ran = RunNow(NewName("restart"), null, AdminToken(), JobType.RestartTomcat);

            Assert.Equal(JobErrorStatus.SUCCESSFULLY_EXECUTED, ran.status);
            var restart = (JObject)JArray.Parse(TestHost.Client.GetStringAsync(received).Result)[before];
            Assert.Equal(("/G", "to_restart"), ((string)restart["path"], (string)restart["body"]));
        }

        [Fact]
        public void JobSyncSchedulesAreCheckedChangedAndRemoved()
        {
            string token = AdminToken();
            string name = NewName("job");
            DateTime next = DateTime.UtcNow.Date.AddDays(1).AddHours(2);
            string file = "/opt/" + name + "/sync.sh";
            string id = (string)JObject.Parse(Send(HttpMethod.Post, "api/jobsync", Job(name, file, next), token).body)["Id"];
            // A second job with the same name is refused, even with another file and date.
            Assert.Equal((400, "bad_request"), Send(HttpMethod.Post, "api/jobsync", Job(name, "/bin/false", next.AddDays(1)), token));
            // A second job for the same file is refused too.
            Assert.Equal((400, "bad_request"), Send(HttpMethod.Post, "api/jobsync", Job(NewName("job"), file, next), token));
            // This one is also sent without a token.
            Assert.Equal((400, "bad_request"), Send(HttpMethod.Post, "api/jobsync", Job(NewName("job"), file, next.AddDays(2))));
            Assert.Equal(id, (string)JArray.Parse(Send(HttpMethod.Post, "api/jobsync/search", name).body).Single()["Id"]);

            var changed = new { Id = id, Name = name + "b", jobType = JobType.RestartTomcat, frequency = "weekly", startDate = next.Date, nextBackupDate = next };
            Assert.Equal(200, Send(HttpMethod.Put, "api/jobsync/" + id, changed, token).status);
            JobSync stored = JobSyncModel.GetInstance().GetJobSync(id);
            // Changing to RestartTomcat stores the file as "-".
            Assert.Equal((JobErrorStatus.RESCHEDULED_PENDING_EXECUTION, "-", "weekly"), (stored.status, stored.file, stored.frequency));

            Assert.Equal(200, Send(HttpMethod.Delete, "api/jobsync/" + id).status);
            Assert.Equal((400, "bad_request"), Send(HttpMethod.Delete, "api/jobsync/" + id));
            Assert.DoesNotContain(JArray.Parse(Send(HttpMethod.Get, "api/jobsync").body), j => (string)j["Id"] == id);
        }

        [Fact]
        public void JobSyncWhoseFileIsMissingIsRecordedAsFailed()
        {
            JobSync failed = RunNow(NewName("job"), "/nonexistent/job.sh", AdminToken());

            Assert.Equal(JobErrorStatus.FAIL_EXECUTED, failed.status);
            // The description is compared exactly as the server records it.
            Assert.EndsWith("Execution file not found found", failed.statusDescription);
        }
    }
}
