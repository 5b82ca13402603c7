/*
 * Specializes Schedule for backups. The constructor fixes the inherited group, job-group and
 * identifier values, and the class adds a store location and an error description.
 */
using System.ComponentModel.DataAnnotations;
using Quartz;

namespace ValraNix.API.Entities
{
    public class BackupSchedule : Schedule
    {
        private string _storeLocation;
        private string _statusErrDesc;

        public BackupSchedule()
        {
            groupName = "BKP_GROUP";
            groupJobName = "BKP_JOB_GROUP";
            identifier = "BKP_BACKUP";
        }

        public string storeLocation
        {
            get => _storeLocation;
            set => _storeLocation = value;
        }

        public string statusErrDesc
        {
            get => _statusErrDesc;
            set => _statusErrDesc = value;
        }
    }
}
