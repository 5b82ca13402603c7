/*
 * A Quartz job that marks each group as errored when its sync has been in progress for more than
 * ten minutes since its last sync, saving each change through the group model singleton, then
 * returns a completed task.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using log4net;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ValraNix.API.Jobs
{
    public class InProgressCheckerJob : IJob
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public  Task Execute(IJobExecutionContext context)
        {
            var groups = GroupModel.GetInstance().GetGroups();

            foreach (var group in groups)
            {
                if (Group.SYNC_STATUS_IN_PROGRESS.Equals(group.SyncStatus))
                {
                    // LastSync is compared with UTC now, so a LastSync of 12:00 turns stale only
                    // after 12:10 UTC; exactly 12:10 is kept.
                    if (group.LastSync.AddMinutes(10) < DateTime.Now.ToUniversalTime())
                    {

                        group.SyncStatus = Group.SYNC_STATUS_ERROR;
                        GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId);
                    }
                }
            }

            return Task.CompletedTask;
        }
    }
}
