namespace ValraNix.API.Entities
{
    public class JobSync : Schedule
    {
        private JobType _jobType;
        private string _file;
        private string _toUrl;
        private string _currentUserId;
        private string _currentUserAccountId;
        private string _currentUserAccountCreatorRoleName;

        public JobSync()
        {
            // Every JobSync gets the same fixed groupName, groupJobName and identifier. Instances
            // differ only in the fields below.
            groupName = "JOBSYNC_GROUP";
            groupJobName = "JOBSYNC_JOB_GROUP";
            identifier = "JOBSYNC_JOB";
        }

        /// <summary>
        /// Defaults to ExecuteFile, the enum's zero value, unless set.
        /// </summary>
        public JobType jobType { get => _jobType; set => _jobType = value; }
        public string file { get => _file; set => _file = value; }
        public string toUrl { get => _toUrl; set => _toUrl = value; }
        public string currentUserId { get => _currentUserId; set => _currentUserId = value; }
        public string currentUserAccountId { get => _currentUserAccountId; set => _currentUserAccountId = value; }
        public string currentUserAccountCreatorRoleName { get => _currentUserAccountCreatorRoleName; set => _currentUserAccountCreatorRoleName = value; }
    }
}
