using System.ComponentModel.DataAnnotations;
using ValraNix.API.Security;
using Quartz;

namespace ValraNix.API.Entities
{
    public class BackupSchedule : Schedule
    {
        private string _storeLocation;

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
    }
}
