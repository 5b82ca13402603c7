/*
 * Configures the web host and runs the one-time startup work inside Configure. ConfigureServices
 * registers MVC, SignalR, JSON settings and form limits. Configure builds the middleware pipeline,
 * then seeds default records through InitializeData, schedules the Quartz jobs, starts a
 * one-minute logging timer and runs the data migrations. Each job-scheduling method gets a
 * scheduler from a new StdSchedulerFactory, stores it in the shared static scheduler field, starts
 * it and registers one job with a cron trigger. An exception thrown synchronously by any startup
 * step skips the steps after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using valranix.Entities;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using ValraNix.API.Socket;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quartz;
using Quartz.Impl;
using Property = valranix.Entities.Property;
using valranix.Services;

namespace valranix
{
    public class Startup
    {
        /// <summary>
        /// Every job-scheduling method below reassigns this field, so after startup it holds
        /// whichever scheduler was assigned last.
        /// </summary>
        public static IScheduler scheduler;

        private readonly object syncLock = new object();

        /// <summary>
        /// Resolves the declaring type through reflection, so the logger is named after Startup.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Startup(IConfiguration configuration)
        {
            SystemConfiguration = configuration;
        }

        public IConfiguration SystemConfiguration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddMvc();
            services.AddSignalR();

            // Both limits are raised to int.MaxValue (about 2 GB), so large form fields and
            // multipart uploads are not rejected by the form reader's own size limits.
            services.Configure<FormOptions>(options =>
            {
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue;
            });

            services.AddControllers().AddNewtonsoftJson(options =>
            {
                // A plain DefaultContractResolver keeps JSON property names exactly as declared in
                // C#, instead of converting them to camelCase.
                options.SerializerSettings.ContractResolver = new DefaultContractResolver();
                // Properties whose value is null are left out of serialized responses, not written
                // as null.
                options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            });
            services.AddControllersWithViews();
            services.AddCors();
        }

        /// <summary>
        /// The order of the Use calls below is the order in which a request passes through them.
        /// The seeding, scheduling and migration steps after the pipeline run once, on the thread
        /// that builds the pipeline.
        /// </summary>
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {
            try
            {
                // Adds log4net as a logging provider, so framework ILogger output goes to the same
                // log4net setup as the static log field.
                loggerFactory.AddLog4Net();
                if (env.IsDevelopment())
                {
                    app.UseDeveloperExceptionPage();
                }

                // Takes the client address and scheme from the X-Forwarded-For and
                // X-Forwarded-Proto headers. It is placed ahead of the HTTPS redirection, so
                // behind a proxy that ends TLS the redirect sees the original scheme.
                app.UseForwardedHeaders(new ForwardedHeadersOptions
                {
                    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
                });

                // This is a fallback for client-side routes. The rest of the pipeline runs first.
                // A 404 on a path with no file extension is then run again as /index.html. For
                // example, /users/5 returns the index page, while a missing /app.js stays a 404.
                app.Use(async (context, next) =>
                {
                    await next();

                    if (context.Response.StatusCode == 404 && !Path.HasExtension(context.Request.Path.Value))
                    {
                        context.Request.Path = "/index.html";
                        await next();
                    }
                });

                // Registered ahead of the static-file and endpoint middleware, so it sees requests
                // before any file is served or controller is reached.
                app.UseMiddleware(typeof(AuthenticationHandlerMiddleware));

                // Must come before UseStaticFiles. It rewrites a directory request such as / to
                // its default document, which the static-file middleware then serves.
                app.UseDefaultFiles();

                app.UseStaticFiles();

                // Serves wwwroot resolved from the process's current working directory, which can
                // differ from the host's configured web root, at the site root.
                app.UseStaticFiles(new StaticFileOptions()
                {
                    FileProvider = new PhysicalFileProvider(
                        Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")),
                    RequestPath = new PathString("")
                });

                log.Debug("********** START VALRANIX **********");

                app.UseHttpsRedirection();

                app.UseRouting();

                // Placed between UseRouting and UseEndpoints so it can read the authorization
                // metadata of the endpoint that routing selected.
                app.UseAuthorization();

                app.UseEndpoints(routes =>
                {
                    routes.MapControllers();
                    // SignalR clients connect at /acohub and /sharenote to reach these two hubs.
                    routes.MapHub<UserConnectionHub>("/acohub");
                    routes.MapHub<ShareNoteHub>("/sharenote");
                });

                app.UseExceptionHandler(appError =>
                {
                    appError.Run(async context => { log.Debug("********** ERROR on VALRANIX **********"); });
                });

                // Seeds the default records and registers the encryption keys before any job is
                // scheduled or migration runs.
                InitializeData();

                log.Debug("********** START SCHEDULER JOBS **********");
                // The returned Task is not awaited. Configure moves on while the loop over saved
                // schedules may still be running, and exceptions from it do not reach the catch
                // below.
                runScheduleJobs();
                log.Debug("********** SCHEDULER JOBS RUNNING **********");

                // Fires every 60,000 ms. With AutoReset set to true it repeats until the process
                // ends; each tick only writes a timestamped debug line.
                var timer = new System.Timers.Timer(60 * 1000);// every minute
                timer.AutoReset = true;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(LogConsoleCheck);
                timer.Start();
                log.Debug("********** CONSOLE CHECKER TIMER RUNNING **********");

                log.Debug("********** START CALCULATOR JOB OPERATOR CALLS **********");
                // This and the following scheduling methods are async void, so Configure does not
                // wait for them. An exception raised after their first await is not caught by the
                // surrounding try.
                calculateOperatorCallsJob();

                log.Debug("********** START CALCULATOR NUMBER OF CALLS **********");
                CalculateNumberOfCalls();

                log.Debug("********** START IN PROGRESS CHECKER **********");
                StartInProgressChecker();

                log.Debug((object)"********** START LICENSE JOB SYNC **********");
                StartLicenseSyncJob();

                StartTomcatRunningSyncJob();

                StartRollOverCUCMPolicy();

                log.Debug("********** START REMOVE DUPLICATED EVENTS JOB **********");
                RemoveDuplicatedEvents();

                log.Debug("********** START REMOVE OLDER EVENTS JOB **********");
                RemoveOlderEvents();

                // Each migration runs only when no migration record with its name exists yet.
                var migration = MigrationsModel.GetInstance().GetMigrationByName("ConfigsToGroupsMigration");

                if (migration == null)
                {
                    ConfigsToGroupsMigration.Migrate();
                }

                Migration multiDirectoryMigration = MigrationsModel.GetInstance().GetMigrationByName(Constants.MULTI_DIRECTORY_MIGRATION_ID);

                if (multiDirectoryMigration == null)
                {
                    ConfigsToGroupsMigration.MigrateMultiDirectory();
                }

                // Unlike the two guarded migrations above, this check and the re-encryption check
                // below run on every startup.
                ConfigsToGroupsMigration.CheckMultiDirectoryLicencyType();

                EncryptionMigration.CheckReEncryptionOnStartUp();
                new SOProcessExecutor().execute(Constants.SO_COMMAND, Constants.PWD, true, null, false);

            }
            catch (Exception ex)
            {
                // The exception itself is not written. Only this fixed message is logged, and the
                // startup steps after the failing one are skipped.
                log.Debug("********** ERROR STARTING VALRANIX **********");
            }
            
        }

        /// <summary>
        /// Each block creates its defaults only when it finds none, so the method can run on every
        /// start. The tenant is resolved first because the user, operator and general-configuration
        /// records are all added under its Id.
        /// </summary>
        private void InitializeData()
        {
            Tenant reloadedTenant = null;
            log.Debug("MethodTransferConfigurations.Initializeata");
            // On the first run the tenant is created and AddTenant's result is used. On later runs
            // reloadedTenant stays null, so the tenant is looked up by the same name.
            var tenantCount = TenantModel.GetInstance().GetAmountOfTenantsByName("Selvedex Tenant");
            if(tenantCount == 0)
            {
                ///create new tenant for actual data tenant
                Tenant t = new Tenant
                {
                    Name = "Selvedex Tenant",
                    Description = "First Tenant",
                };
                reloadedTenant = TenantModel.GetInstance().AddTenant(t);
            }
            if(reloadedTenant == null)
            {
                reloadedTenant = TenantModel.GetInstance().GetTenantsByName("Selvedex Tenant");
            }

            // The three roles are inserted only when the role collection is empty. If any role
            // already exists, none of them is added.
            int roleCount = RoleModel.GetInstance().GetAllRole().Count;
            if (roleCount == 0)
            {
                log.Debug("*** INITIALIZE ROLES ***");
                Role r = new Role
                {
                    Authority = Authority.SuperAdmin
                };
                RoleModel.GetInstance().AddRole(r);
                Role r1 = new Role
                {
                    Authority = Authority.AccountAdmin
                };
                RoleModel.GetInstance().AddRole(r1);
                Role r2 = new Role
                {
                    Authority = Authority.ConsoleAdmin
                };
                RoleModel.GetInstance().AddRole(r2);
            }

            // Runs before the default user is added and before the key properties are registered
            // below.
            EncryptionMigration.loadGeneratorKey();
            int userCount = UserModel.GetInstance().GetAllUsers().Count;
            // The default user is added only when no users exist at all. It takes the SuperAdmin
            // role seeded above.
            if (userCount == 0)
            {
                log.Debug("*** INITIALIZE SUPER ADMIN USER ***");
                User u = new User
                {
                    Id = ObjectId.GenerateNewId().ToString(),
                    Email = "selvedex@admin.com",
                    FirstName = "selvedex",
                    UserName = "",
                    LastName = "",
                    Password = "selvedex@admin.com",
                    Phone = "",
                    LastModified = DateTime.Now,
                    Role = RoleModel.GetInstance().GetRoleByAuthority(Authority.SuperAdmin),
                    UserType = "USER"
                };
                UserModel.GetInstance().AddUser(u, reloadedTenant.Id);
                log.Debug("*** DONE ***");

            }

            // The stored key is 64 characters: a 24-character hex ObjectId followed by 40
            // characters from RandomString. It is generated only once and then reused from
            // storage.
            var property = PropertyModel.GetInstance().Get("acoenTCKKey");
            if (property == null)
            {
                log.Debug("*** INITIALIZE ENCRYPTION KEY ***");
                property = new valranix.Entities.Property
                    {
                        Key = "acoenTCKKey",
                        Value = ObjectId.GenerateNewId().ToString() + RandomString(40)
                    };
                    PropertyModel.GetInstance().Add(property);
                    // A newly created key is also put into the in-memory provider map, so it is
                    // usable without reading it back from storage.
                    EncryptProxy.ProviderKey.Add("acoenTCKKey", property);
                log.Debug("*** ENCRYPTION KEY INITIALIZED ***");
            }

            var operators = OperatorModel.GetInstance().GetOperators();
            // The default operator is identified by email, so it is added only if no existing
            // operator has that exact email.
            if (!operators.Any(op => op.Email.Equals("admin@email.com")))
            {
                OperatorModel.GetInstance().AddOperator(
                    new Operator
                    {
                        Id = ObjectId.GenerateNewId().ToString(),
                        userId = "admin@email.com",
                        Email = "admin@email.com",
                        firstName = "admin",
                        lastName = "administrator"
                    },
                    reloadedTenant.Id);

                log.Debug("*** INITIALIZE DEFAULT OPERATOR ***");
            }

            log.Debug("********** END INITIALIZE DATA VALRANIX **********");

            ConsoleEventModel.GetInstance().RemoveConsoleEventSince(1);
            ConsoleEventWebModel.GetInstance().RemoveConsoleEventWebSince(1);

            // Must run before GetClientKey, because it may move the parameters file into the
            // configured key-file location that GetClientKey then reads.
            checkInstallationEncrypt();
            EncryptProxy.ProviderKey.Add("TCK_Key", GetClientKey());

            log.Debug("*** CHECK GENERAL CONFIGURATIONS ***");
            int generalConfigurationsCount = SystemGeneralConfigurationsModel.GetInstance().GetAll().Count;
            // A general-configuration record is created only when none exists, keeping events for
            // 30 days by default.
            if (generalConfigurationsCount == 0)
            {
                log.Debug("*** INITIALIZE GENERAL CONFIGURATIONS ***");
                SystemGeneralConfigurations generalConfigurations = new SystemGeneralConfigurations
                {
                    daysToKeepEvents = 30,
                    environmentSize = 0
                };
                SystemGeneralConfigurationsModel.GetInstance().Add(generalConfigurations, reloadedTenant.Id);
                log.Debug("*** DONE ***");
            }
        }

        /// <summary>
        /// Recreates a scheduled job for every saved backup schedule, then for every saved sync
        /// job. The JobScheduler instance is awaited again on each iteration.
        /// </summary>
        private async Task runScheduleJobs()
        {
            IList<BackupSchedule> schedules = BackupScheduleModel.GetInstance().GetAllSchedules();
            log.Debug("BackupSchedule to List");
            foreach (BackupSchedule bk in schedules)
            {
                log.Debug("Job status: " + bk.status.ToString());
                (await JobScheduler.GetInstance()).Create(bk);
            }

            IList<JobSync> scheduleJobList = JobSyncModel.GetInstance().GetAllJobSync();
            log.Debug("ScheduleJobList to List");
            foreach (JobSync bk in scheduleJobList)
            {
                log.Debug("Job status: " + bk.status.ToString());
                (await JobScheduler.GetInstance()).Create(bk);
            }
        }

        private static void LogConsoleCheck(Object sender, System.Timers.ElapsedEventArgs e)
        {
            DateTime now = DateTime.Now;
            var time = now.ToString("yyyy-MM-dd HH:mm:ss");
            log.Debug(time + " - ConsoleChecker");
        }

        /// <summary>
        /// Schedules a daily job with a cron trigger. With StartNow, the first run is the next
        /// matching cron time, not an immediate run.
        /// </summary>
        private async void calculateOperatorCallsJob()
        {
            log.Debug("Creating CalculatorOperatorCalls Job");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            // Today plus one day is a midnight value, so Hour is 0 and Minute is 0. The cron
            // trigger therefore fires daily at 00:05.
            DateTime tomorrow = DateTime.Today.AddDays(1);
            int hourNow = tomorrow.Hour;
            int minNow = tomorrow.Minute + 5;
            CronScheduleBuilder builder = CronScheduleBuilder.DailyAtHourAndMinute(hourNow, minNow);

            // The job's data map gets the scheduling time as a string under startupTime.
            IJobDetail job = JobBuilder.Create<OperatorCallsCalculatorJob>()
                .WithIdentity("operatorNCallsCalculatorJob", "group15")
                .UsingJobData("startupTime", DateTime.Now.ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("operatorNCallsCalculatorTrigger", "group15")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("operatorNCallsCalculatorJob", "group15")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                // Quartz rejects a job or trigger whose identity is already scheduled. That and
                // any other scheduling error is only logged.
                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("CalculatorOperatorCalls Job");
        }

        private async void CalculateNumberOfCalls()
        {
            log.Debug("Creating CalculatorNumberCalls Job");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            DateTime tomorrow = DateTime.Today.AddDays(1);
            int hourNow = tomorrow.Hour;
            // Tomorrow's midnight again gives hour 0, so this job fires daily at 00:10, five
            // minutes after the operator-calls job.
            int minNow = tomorrow.Minute + 10;
            CronScheduleBuilder builder = CronScheduleBuilder.DailyAtHourAndMinute(hourNow, minNow);

            IJobDetail job = JobBuilder.Create<NumberOfCallsDoneCalculatorJob>()
                .WithIdentity("NumberOfCallsDoneCalculatorJob", "group14")
                .UsingJobData("startupTime", DateTime.Now.ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("NumberOfCallsDoneCalculatorTrigger", "group14")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("NumberOfCallsDoneCalculatorJob", "group14")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("CalculatorNumberCalls Job");
        }

        private async void StartRollOverCUCMPolicy()
        {
            log.Debug("Creating rolloverCUCMPolicy Job");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            // Quartz cron fields are seconds, minutes, hours, day of month, month and day of week.
            // Here that means second 0, minute 20, hour 18, so the job fires daily at 18:20.
            var builder = CronScheduleBuilder.CronSchedule("0 20 18 ? * *"); //runs daily at 6:20 pm

            // Schedules the policy rollover job in group CUCMJobGroup.
            IJobDetail job = JobBuilder.Create<RollOverCUCMPolicy>()
                .WithIdentity("rolloverCUCMPolicyJob", "CUCMJobGroup")
                .UsingJobData("startupTime", DateTime.Now.ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("rolloverCUCMPolicyTrigger", "CUCMJobGroup")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("rolloverCUCMPolicyJob", "CUCMJobGroup")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("numberOfCallsDoneCalculatorTrigger Job");
        }

        private async void StartInProgressChecker()
        {
            log.Debug("Creating inProgressCheckerPopUpJob");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            // Matches seconds 0, 10, 20 and so on of every minute, so this is the most frequent
            // job started here.
            var builder = CronScheduleBuilder.CronSchedule("0/10 * * ? * *"); //every 10 seconds

            // Here startupTime is set one minute ahead of the scheduling time rather than to the
            // current time.
            IJobDetail job = JobBuilder.Create<InProgressCheckerJob>()
                .WithIdentity("inProgressCheckerPopUpJob", "Checkers")
                .UsingJobData("startupTime", DateTime.Now.AddMinutes(1).ToString())
                .Build();

            // Trigger the job to run now, and then repeat every 10 seconds
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("inProgressCheckerPopUpTrigger", "Checkers")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("inProgressCheckerPopUpJob", "Checkers")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("inProgressCheckerPopUpJob");
        }

        private async void StartLicenseSyncJob()
        {
            // The license is checked synchronously before any await, so this check runs during
            // Configure, before the scheduler is created.
            LicenseService.Current().ValidateLicense();
            log.Debug((object)"Creating licenseSyncJob");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            // Fires at second 0 and minute 0 of hours 0, 3, 6 and so on up to 21, which is eight
            // times a day.
            var builder = CronScheduleBuilder.CronSchedule("0 0 0/3 1/1 * ? *"); //every 3 hours 

            IJobDetail job = JobBuilder.Create<LicenseSynchronzationJob>()
                .WithIdentity("licenseSyncJob", "Checkers")
                .UsingJobData("startupTime", DateTime.Now.AddMinutes(1).ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("licenseSyncTrigger", "Checkers")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("licenseSyncJob", "Checkers")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug((object)"licenseSyncJob");
        }

        private async void StartTomcatRunningSyncJob()
        {
            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            // Fires at second 0 of every even minute, so this status-check job runs every two
            // minutes.
            var builder = CronScheduleBuilder.CronSchedule("0 0/2 * 1/1 * ? *"); //every 2 mins

            IJobDetail job = JobBuilder.Create<IsTomcatRunningCheckerJob>()
                .WithIdentity("isTomcatRunningSyncJob", "GeneralAdapters")
                .UsingJobData("startupTime", DateTime.Now.AddMinutes(1).ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("isTomcatRunningSyncTrigger", "GeneralAdapters")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("isTomcatRunningSyncJob", "GeneralAdapters")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("isTomcatRunningSyncJob");
        }

        private async void RemoveDuplicatedEvents()
        {
            log.Debug("Creating RemoveDuplicatedEvents Job");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            DateTime tomorrow = DateTime.Today.AddDays(1);
            // Adding 1 to midnight's hour makes this job fire daily at 01:00.
            int hourNow = tomorrow.Hour + 1;
            int minNow = tomorrow.Minute;
            CronScheduleBuilder builder = CronScheduleBuilder.DailyAtHourAndMinute(hourNow, minNow);

            IJobDetail job = JobBuilder.Create<RemoveDuplicatesJob>()
                .WithIdentity("removeDuplicatedEventsJob", "group9")
                .UsingJobData("startupTime", DateTime.Now.ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("removeDuplicatedEventsTrigger", "group9")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("removeDuplicatedEventsJob", "group9")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("RemoveDuplicatedEvents Job");
        }

        private async void RemoveOlderEvents()
        {
            log.Debug("Creating RemoveOldEvents Job");

            StdSchedulerFactory factory = new StdSchedulerFactory();
            Startup.scheduler = await factory.GetScheduler();
            await Startup.scheduler.Start();

            DateTime tomorrow = DateTime.Today.AddDays(1);
            // Hour 0+1 and minute 0+1 give 01:01, one minute after the duplicate-removal job.
            int hourNow = tomorrow.Hour + 1;
            int minNow = tomorrow.Minute + 1;
            CronScheduleBuilder builder = CronScheduleBuilder.DailyAtHourAndMinute(hourNow, minNow);

            IJobDetail job = JobBuilder.Create<RemoveOlderEventsJob>()
                .WithIdentity("RemoveOlderEventsJob", "group11")
                .UsingJobData("startupTime", DateTime.Now.ToString())
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("removeOlderEventsTrigger", "group11")
                .StartNow()
                .WithSchedule(builder)
                .ForJob("RemoveOlderEventsJob", "group11")
                .Build();

            // Tell quartz to schedule the job using our trigger

            try
            {

                await Startup.scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception ex)
            {
                log.Debug(ex);

            }

            log.Debug("RemoveOldEvents Job");
        }

        /// <summary>
        /// Always returns a Property object. Key and Value stay unset when the configured file is
        /// missing, holds no TCK_Key line, or cannot be read.
        /// </summary>
        private valranix.Entities.Property GetClientKey()
        {
            valranix.Entities.Property clientKey = new valranix.Entities.Property();
            try
            {
                // Get the absolute path to the JSON file
                string filepath = System.Configuration.ConfigurationManager.AppSettings["generalConfigurations:EncryptPropertyLocalizationPath"];
                if (File.Exists(filepath))
                {
                    // open the file and read it
                    using (StreamReader r = File.OpenText(filepath))
                    {
                        string line = "";
                        // Each line is treated as key=value. If several lines carry TCK_Key, the
                        // last one wins.
                        while ((line = r.ReadLine()) != null)
                        {
                            string[] key_value = line.Split("=");
                            if (key_value[0] != null)
                            {
                                if ("TCK_Key".Equals(key_value[0]))
                                {
                                    clientKey.Key = key_value[0];
                                    // Only the text between the first and second '=' is kept. For
                                    // example, TCK_Key=ab=cd yields ab. A line that is exactly
                                    // TCK_Key with no '=' makes this index throw, and the catch
                                    // below handles it.
                                    clientKey.Value = key_value[1];

                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception reading client Key file", ex);
            }
            return clientKey;
        }

        /// <summary>
        /// Makes one random character per position from a 68-character alphabet: digits, both
        /// letter cases and six symbols.
        /// </summary>
        private static string RandomString(int length)
        {
            var chars = Enumerable.Repeat("0123456789qwertyuiopasdfghjklzxcvbnmQWERTYUIOPASDFGHJKLZXCVBNM&$_-~.", length);
            // Each repeated copy of the alphabet is indexed with RandomNumberGenerator.GetInt32, a
            // cryptographic random source. Every position is picked uniformly and independently.
            return new string(chars.Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }

        /// <summary>
        /// Runs once during InitializeData. If the configured key file is absent, Parameters.txt
        /// from the working directory is copied there and then deleted, so the file is moved only
        /// once.
        /// </summary>
        private void checkInstallationEncrypt()
        {
            try
            {
                string keyFilePath = System.Configuration.ConfigurationManager.AppSettings["generalConfigurations:EncryptPropertyLocalizationPath"];

                if (File.Exists(keyFilePath))
                {
                    return;
                }
                if (File.Exists("Parameters.txt"))
                {
                    // File.Copy throws if the target directory does not exist. The catch logs the
                    // error, and Parameters.txt is then not deleted.
                    File.Copy("Parameters.txt", keyFilePath);
                    File.Delete("Parameters.txt");
                }


            }
            catch (Exception ex)
            {
                log.Error("Exception checking installation encrypt file", ex);
            }
        }
    }
}
