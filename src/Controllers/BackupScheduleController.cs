/*
 * Serves the api/backupschedule REST endpoints, which list, search, read, create, update and
 * delete backup schedules. Each handler reads or writes the stored schedule through the
 * BackupScheduleModel singleton. The write handlers then apply the same change to the JobScheduler
 * singleton, so a scheduled job is touched only after its stored record was changed. Name and
 * validity checks come before any write, and a failed check or model error returns a 400 with a
 * short message. Creation also stamps the schedule with the caller's user id, taken from the
 * request token.
 */
using ValraNix.API.Entities;
using ValraNix.API.Jobs;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Controllers
{
    /// <summary>
    /// Implements the BackupScheduleController type.
    /// </summary>
    [Route("api/backupschedule")]  
    public class BackupScheduleController : BaseController
    {
        /// <summary>
        /// The log object
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        /// <summary>
        /// Gets the schedules.
        /// </summary>
		[HttpGet]
		public async Task<IActionResult> GetSchedules()
		{
			log.Debug("Getting schedules");
			IList<BackupScheduleView> schedules = null;
            try
            {
                schedules = BackupScheduleModel.GetInstance().GetScheduleList();
            }
            catch (Exception e)
            {
                // The full exception goes only to the log, while the caller gets a generic
                // message.
                log.Error("Error while getting schedules - " + e.ToString());
                return BadRequest("Unable to fetch schedules");
            }
            // The scheduler is reached only when the list was fetched, because a model error
            // returns above.
            var scheduler = await JobScheduler.GetInstance();
            scheduler.List();
            return Ok(schedules);
		}

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <param name="query">The query.</param>
		[Route("search")]
		[HttpPost]
		public async Task<IActionResult> GetSchedules([FromBody] string query)
		{
			log.Debug("Searching schedules");
			IList<BackupScheduleView> schedules = null;
			try
			{
				// The query is the whole request body, bound to a single string, and it is passed
				// unchanged to the model.
				schedules = BackupScheduleModel.GetInstance().Search(query);
			}
			catch (Exception e)
			{
				// The raw query text is written to the error log alongside the exception.
				log.Error("Error while searching for schedules with query " + query + " - " + e.ToString());
				return BadRequest("Unable to fetch schedules");
			}
			var scheduler = await JobScheduler.GetInstance();
			scheduler.List();
			return Ok(schedules);
		}

        /// <summary>
        /// Gets the schedule.
        /// </summary>
        /// <param name="id">The identifier.</param>
		[Route("{id}")]
		[HttpGet]
		public IActionResult GetSchedule(string id)
		{
			log.Debug("Getting schedule with id = " + id);
			BackupSchedule schedule = null;
			try
			{
				schedule = BackupScheduleModel.GetInstance().GetSchedule(id);
			}
			catch (Exception e)
			{
				// Only exceptions are turned into a 400 here; whatever the model returns otherwise
				// is sent back with Ok.
				log.Error("Error while getting schedule with id " + id + " - " + e.ToString());
				return BadRequest("Unable to fetch schedule");
			}
			return Ok(schedule);
		}

        /// <summary>
        /// Updates the schedule.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="schedule">The schedule.</param>
		[Route("{id}")]
		[HttpPut]
		public async Task<IActionResult> UpdateSchedule(string id, [FromBody] BackupSchedule schedule)
		{
			log.Debug("Updating schedule with id = " + id);
			// The stored version is read before the update, because its name is needed below to
			// find and remove the job registered under that name.
			var oldSchedule = BackupScheduleModel.GetInstance().GetSchedule(id);
			// The uniqueness check runs only when the name changes, so a schedule that keeps its
			// own name does not collide with itself.
			if(oldSchedule.Name != schedule.Name && BackupScheduleModel.GetInstance().ValidateScheduleName(schedule.Name))
			{
				log.Debug("Schedule name already exists - " + schedule.Name);
				return BadRequest("Schedule name already exists");
			}
			// A true result from ValidateScheduleForUpdate means the schedule is rejected.
			if (BackupScheduleModel.GetInstance().ValidateScheduleForUpdate(schedule))
			{
                return BadRequest("schedule is invalid");
			}
            // An edited schedule is marked as rescheduled and not yet run before it is saved, so
            // the stored status reflects the new timing.
            schedule.status = JobErrorStatus.RESCHEDULED_PENDING_EXECUTION;
            schedule.statusDescription = "Rescheduled, No run made yet";
			if (!BackupScheduleModel.GetInstance().UpdateSchedule(id, schedule, false))
			{
				return BadRequest("Unable to update schedule");
			}
            // Jobs are changed only after the store accepted the update, so a failed update leaves
            // the running job as it was.
            var scheduler = await JobScheduler.GetInstance();
            // Quartz knows the job under its old name: a renamed schedule's job is made anew.
            if (oldSchedule.Name != schedule.Name) { scheduler.Delete(oldSchedule); scheduler.Create(schedule); } else
            scheduler.Reschedule(schedule);
			return Ok();
		}

        /// <summary>
        /// Adds the schedule.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
		[HttpPost]
		public async Task<IActionResult> AddSchedule([FromBody] BackupSchedule schedule)
		{
			log.Debug("Adding schedule");
            // The token's LoginId is an email, which resolves to the user whose Id becomes
            // createdBy.
            Token token = GetTokenFromHeader();
            User user = UserModel.GetInstance().GetUserByEmail(token.LoginId);
			schedule.createdBy = user.Id;
			// A true result means the name is already taken, so the add stops before any write.
			if(BackupScheduleModel.GetInstance().ValidateScheduleName(schedule.Name))
			{
				log.Error("Not able to add schedule for " + schedule.Name);
				return BadRequest("Not able to validate the schedule");
			}
			if (BackupScheduleModel.GetInstance().ValidateSchedule(schedule))
			{
                return BadRequest("Schedule is invalid");
			}
            schedule.status = JobErrorStatus.PENDING_EXECUTION;
            schedule.statusDescription = "Job has not yet run";

			// The record returned by the model, not the request body, is used for both the job and
			// the response.
			BackupSchedule insertedSchedule = BackupScheduleModel.GetInstance().AddSchedule(schedule);
            var scheduler = await JobScheduler.GetInstance();
            scheduler.Create(insertedSchedule);
			return Ok(insertedSchedule);
		}

		/// <summary>
		/// Deletes the schedule.
		/// </summary>
		/// <param name="id">The identifier.</param>
		[Route("{id}")]
		[HttpDelete]
		public async Task<IActionResult> DeleteSchedule(string id)
        {
            log.Debug("Removing schedule with id = " + id);

            // The schedule is loaded before removal, so the scheduler can still be given it after
            // the record is gone.
            BackupSchedule schedule = BackupScheduleModel.GetInstance().GetSchedule(id);
            if (!BackupScheduleModel.GetInstance().RemoveSchedule(id))
            {
                log.Error("Unable to delete schedule with id " + id);
                return BadRequest("Unable to delete schedule");
            }
            var scheduler = await JobScheduler.GetInstance();
            scheduler.Delete(schedule);
            return Ok();
        }
	}
}
