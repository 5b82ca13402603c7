/*
 * Exposes HTTP endpoints under api/jobsync to list, search, read, create, update and delete
 * scheduled sync jobs. Every request reads or writes the record through the JobSyncModel
 * singleton. Create, update and delete then mirror the change into the awaited JobScheduler
 * instance, so the stored record and its scheduled job stay in step. Records leave as JobSyncView
 * objects built by the two ConvertToView overloads. Any exception is logged and returned as a 400
 * with a short code string.
 */
using System;
using System.Collections.Generic;
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Mvc;
using log4net;
using System.Threading.Tasks;
using ValraNix.API.Services.security;

namespace ValraNix.API.Controllers
{
    [Route("api/jobsync")]
    public class JobSyncController : BaseController
    {
        /// <summary>
        /// One static logger, named after this class through reflection, serves every request.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        [HttpGet]
        public async Task<IActionResult> GetJobSync()
        {
            try
            {
                log.Debug("Get JobSync List");
                // Entities are converted to views before they are returned, so the job type and
                // status go out as enum names rather than numbers.
                List<JobSync> jobs = JobSyncModel.GetInstance().GetJobSyncList();

                List<JobSyncView> result = ConvertToView(jobs);

                (await JobScheduler.GetInstance()).List();

                return Ok(result);
            }
            catch (Exception ex)
            {
                log.Error("exception at GetJobSyncList "+ ex.ToString());
                return BadRequest("bad_request");
            }
        }

        [HttpPost]
        [Route("search")]
        public async Task<IActionResult> GetJobsSync([FromBody] string query)
        {
            try
            {
                log.Debug("Get Job Sync - " + query);
                // The query arrives as a raw JSON string body, and its meaning is left entirely to
                // JobSyncModel.Search.
                List<JobSync> jobs = JobSyncModel.GetInstance().Search(query);

                List<JobSyncView> views = ConvertToView(jobs);

                (await JobScheduler.GetInstance()).List();

                return Ok(views);
            }
            catch (Exception ex)
            {
                log.Error("Error getting job sync. Query: "+ query + " - Exception: " + ex.ToString());
                return BadRequest("bad_request");
            }
        }

        [Route("{id}")]
        [HttpGet]
        public IActionResult GetJobSync(string id)
        {
            log.Debug("Get Job " + id);
            JobSyncView jobView = null;
            JobSync job = null;

            try
            {
                job = JobSyncModel.GetInstance().GetJobSync(id);
                // If the model returns null for an unknown id, ConvertToView still gives an empty
                // view, so the caller gets 200 with default fields rather than 404.
                jobView = ConvertToView(job);
            }
            catch (Exception ex)
            {
                log.Error("Error getting job sync. Id: "+ id + " - Exception: " + ex.ToString());
                return BadRequest("bad_request");
            }

            return Ok(jobView);
        }

        /// <summary>
        /// Single-record conversion; a null entity yields a blank view instead of throwing.
        /// </summary>
        private JobSyncView ConvertToView(JobSync entity)
        {
            JobSyncView view = new JobSyncView();

            if (entity != null)
            {
                view.Id = entity.Id;
                view.Name = entity.Name;
                view.jobType = entity.jobType.ToString();
                view.startTypeTime = entity.startTypeTime;
                view.nextBackupDate = entity.nextBackupDate;
                view.frequency = entity.frequency;
                view.startHsTime = entity.startHsTime;
                view.startMinTime = entity.startMinTime;
                view.LastModified = entity.LastModified;
                view.startDate = entity.startDate;
                view.status = entity.status.ToString();
                view.User = new BaseEntity();
                view.statusDescription = entity.statusDescription;

                // Restart jobs have no file, so the view shows "-" whatever the entity holds.
                if (entity.jobType == JobType.RestartTomcat)
                    view.file = "-";
                else
                    view.file = entity.file;

                // Replaces the placeholder user set above with the creator's record, looked up by
                // the createdBy id.
                view.User = UserModel.GetInstance().GetUserForGenericView(entity.createdBy);
            }

            return view;
        }

        /// <summary>
        /// List conversion that maps the same fields as the single overload. A null list makes the
        /// foreach throw, and the caller's catch turns that into bad_request.
        /// </summary>
        private static List<JobSyncView> ConvertToView(List<JobSync> entity)
        {
            JobSyncView view;

            List<JobSyncView> viewList = new List<JobSyncView>();

            foreach (JobSync u in entity)
            {
                view = new JobSyncView();
                view.Id = u.Id;
                view.Name = u.Name;
                view.jobType = u.jobType.ToString();
                view.startTypeTime = u.startTypeTime;
                view.statusDescription = u.statusDescription;
                view.frequency = u.frequency;
                view.LastModified = u.LastModified;
                view.User = new BaseEntity();
                view.startDate = u.startDate;
                view.nextBackupDate = u.nextBackupDate;
                view.startHsTime = u.startHsTime;
                view.status = u.status.ToString();
                view.User = UserModel.GetInstance().GetUserForGenericView(u.createdBy);
                view.startMinTime = u.startMinTime;

                if (u.jobType != JobType.RestartTomcat)
                    view.file = u.file;
                else
                    view.file = "-";

                viewList.Add(view);
            }

            return viewList;
        }

        [Route("{id}")]
        [HttpPut]
        public async Task<IActionResult> UpdateJobSync(string id, [FromBody] JobSync job)
        {

            try
            {
                log.Debug("Update Job Sync - " + id);

                // A body without a creator takes the caller's user from the request token; a body
                // that names one keeps it.
                if (job.createdBy == null)
                {
                    var token = GetTokenFromHeader();
                    User user = UserModel.GetInstance().GetUserByEmail(token.LoginId);
                    job.createdBy = user.Id;
                }

                // The stored copy gives the old name, which is used for the rename check and for
                // removing the old scheduler job.
                JobSync storedJob = JobSyncModel.GetInstance().GetJobSync(id);

                if (storedJob.Name != job.Name)
                {
                    // A true result from ValidateJobSyncName means the name is rejected. It is
                    // checked only when the name changes, so keeping a job's own name passes.
                    if (JobSyncModel.GetInstance().ValidateJobSyncName(job.Name))
                    {
                        log.Debug("Does Not Validate Job Sync Name - " + job.Name);
                        return BadRequest("bad_request");
                    }
                }

                // A true result rejects the update with a separate code, bad_request_date, so the
                // client can tell it apart from a name clash.
                if (JobSyncModel.GetInstance().ValidateJobSyncForUpdate(job))
                {
                    return BadRequest("bad_request_date");
                }

                // Every accepted edit resets the status, whatever status the client sent.
                job.status = JobErrorStatus.RESCHEDULED_PENDING_EXECUTION;

                if (job.jobType == JobType.RestartTomcat)
                {
                    job.statusDescription = "-";
                    job.file = "-";
                }

                // The false passed here is a flag of UpdateJobSync whose meaning is set in the
                // model.
                if (!JobSyncModel.GetInstance().UpdateJobSync(id, job, false))
                {
                    return BadRequest("bad_request_update");
                }

                // Quartz knows the job under its old name: a renamed schedule's job is made anew.
                if (storedJob.Name != job.Name) { (await JobScheduler.GetInstance()).Delete(storedJob); (await JobScheduler.GetInstance()).Create(job); } else
                (await JobScheduler.GetInstance()).Reschedule(job);
            }
            catch (Exception ex)
            {
                log.Error("Error updating Job Sync - " + id + " - Exception: " + ex.ToString());
                return BadRequest("bad_request");
            }
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> AddJobSync([FromBody] JobSync job)
        {
            try
            {
                // A null body makes this line throw, and the catch below returns bad_request.
                log.Debug("Add Job Sync - " + job.Name);

                Token token = GetTokenFromHeader();
                User user = UserModel.GetInstance().GetUserByEmail(token.LoginId);

                // On create the creator always comes from the token, overriding any createdBy in
                // the body.
                job.createdBy = user.Id;

                if (JobSyncModel.GetInstance().ValidateJobSyncName(job.Name))
                {
                    log.Error("Does Not Validate Job Name - " + job.Name);
                    return BadRequest("bad_request");
                }

                // As with the name check, a true result means the job is rejected.
                if (JobSyncModel.GetInstance().ValidateJobSync(job))
                {
                    return BadRequest("bad_request");
                }

                job.status = JobErrorStatus.PENDING_EXECUTION;

                if (job.jobType == JobType.RestartTomcat)
                {
                    job.statusDescription = "-";
                    job.file = "-";
                }

                // The entity returned by the model is the one scheduled and returned to the
                // client, rather than the request body.
                var jobSync = JobSyncModel.GetInstance().AddJobSync(job);

                (await JobScheduler.GetInstance()).Create(jobSync);

                var jobSyncView = ConvertToView(jobSync);

                return Ok(jobSyncView);
            }
            catch (Exception ex)
            {
                log.Error("Error creating Job Sync - Exception: " + ex.ToString());
                return BadRequest("bad_request");
            }
        }

        [Route("{id}")]
        [HttpDelete]
        public async Task<IActionResult> DeleteJobSync(string id)
        {
            try
            {
                log.Debug("Delete Job Sync - " + id);

                // The job is read before removal, because the scheduler needs the stored entity to
                // find its job after the record is gone.
                JobSync jobSync = JobSyncModel.GetInstance().GetJobSync(id);

                // A false result is logged as a job that does not exist, and the scheduler is left
                // untouched.
                if (!JobSyncModel.GetInstance().RemoveJobSync(id))
                {
                    log.Error(" Error Deleting Job. Job Does Not Exist - " + id + " !");
                    return BadRequest("bad_request");
                }

                (await JobScheduler.GetInstance()).Delete(jobSync);
            }
            catch (Exception ex)
            {
                log.Error("Error Deleting Job - " + id + " - Exception: " + ex.ToString() + "!");
                return BadRequest("bad_request");
            }

            return Ok();
        }
    }
}
