using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using ValraNix.API.Services.security;

namespace ValraNix.API.Tests.Admin
{
    // The FTP and SFTP servers that tests/run.sh starts with stubs/ftp/start.sh, and small calls the admin tests share.
    public static class AdminTestServers
    {
        /// <summary>
        /// Each setting can be overridden by an environment variable, and the default applies only
        /// when the variable is unset. A port variable that is set but not a number makes int.Parse
        /// throw.
        /// </summary>
        public static string Dir => Environment.GetEnvironmentVariable("VALRANIX_TEST_FTP_DIR") ?? "/tmp/valranix-ftp-test";
        public static int FtpPort => int.Parse(Environment.GetEnvironmentVariable("VALRANIX_TEST_FTP_PORT") ?? "2121");
        public static int SftpPort => int.Parse(Environment.GetEnvironmentVariable("VALRANIX_TEST_SFTP_PORT") ?? "2222");
        public static string FtpBackups => Path.Combine(Dir, "ftp", "backups");
        public static string SftpBackups => Path.Combine(Dir, "sftp", "backups");
        /// <summary>
        /// The file is read again on every use, so it must exist before the first SFTP test runs.
        /// Trim drops the trailing newline.
        /// </summary>
        public static string SftpFingerprint => File.ReadAllText(Path.Combine(Dir, "sshd", "fingerprint")).Trim();

        /// <summary>
        /// The ObjectId suffix keeps names unique across tests that share one database, so the
        /// tests that expect 400 for a duplicate name only ever clash with their own names.
        /// NewName("") gives a bare ObjectId, which the tests use as a location id that names
        /// nothing.
        /// </summary>
        public static string NewName(string prefix) => prefix + ObjectId.GenerateNewId();

        public static object FtpLocation(string name, string password = "valranix", string path = "//backups") =>
            new { Name = name, HostName = "127.0.0.1", UserName = "valranix", Password = password, Port = FtpPort, Path = path };

        /// <summary>
        /// Only a null port falls back to SftpPort. A port of 0 is sent as 0, which the
        /// port-mandatory test relies on.
        /// </summary>
        public static object SftpLocation(string name, string fingerprint, string password = "valranix", int? port = null) =>
            new { Name = name, HostName = "127.0.0.1", UserName = "valranix-sftp", Password = password, Port = port ?? SftpPort,
                  IsSecure = true, Path = "backups", SshHostKeyFingerprint = fingerprint };

        // The controllers that record who made a schedule look the user up by the token's LoginId as an e-mail.
        public static string AdminToken()
        {
            TestHost.Start();
            User admin = UserModel.GetInstance().GetUserByEmail("selvedex@admin.com");
            return TokenService.GenerateToken(new Token { LoginId = admin.Email, UserName = admin.Email, TenantId = admin.TenantId });
        }

        public static (int status, string body) Send(HttpMethod method, string path, object body = null, string token = null)
        {
            HttpRequestMessage request = TestHost.Request(method, path, token);
            // With no body the request carries no content at all, rather than a JSON null.
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response = TestHost.Client.Send(request);
            // Send never throws on an error status. Callers read the status and the raw body
            // themselves.
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public static string SavedFtpId(object location)
        {
            var (status, body) = Send(HttpMethod.Post, "api/ftp", location);
            // The server's body goes into the exception so that a failed save shows its reason.
            if (status != 200) throw new InvalidOperationException("location not saved: " + body);
            return (string)JObject.Parse(body)["Id"];
        }

        // Fires the Quartz job JobScheduler made for the schedule now, by a trigger that has a next fire time
        // like its cron trigger, and waits until the job has recorded a status other than the pending ones.
        public static void FireNow(Schedule schedule, Func<JobErrorStatus> status)
        {
            var jobKey = new JobKey(schedule.Name + schedule.identifier, schedule.groupJobName);
            // The job may be created after the HTTP call returns, so this waits up to 50 × 100 ms
            // = 5 s for it to appear. If it never appears, Quartz refuses a trigger for a job that
            // does not exist, and Wait rethrows that.
            for (int i = 0; i < 50 && JobScheduler.scheduler.GetJobDetail(jobKey).Result == null; i++) Thread.Sleep(100);
            JobScheduler.scheduler.ScheduleJob(TriggerBuilder.Create().ForJob(jobKey).StartNow()
                .WithSimpleSchedule(s => s.WithIntervalInHours(1).WithRepeatCount(1)).Build()).Wait();
            // This waits at most 300 × 100 ms = 30 s. It relies on every pending status comparing
            // at or below RESCHEDULED_PENDING_EXECUTION. A timeout does not fail here; the
            // caller's asserts do.
            for (int i = 0; i < 300 && status() <= JobErrorStatus.RESCHEDULED_PENDING_EXECUTION; i++) Thread.Sleep(100);
        }
    }
}
