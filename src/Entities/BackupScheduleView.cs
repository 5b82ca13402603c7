/*
 * Flattens a backup schedule for display. It holds dates for the start, the next backup and the
 * last change, a start time split into three strings, frequency and status text, and the owning
 * user and location as BaseEntity references.
 */
using System;

namespace ValraNix.API.Entities
{
    public class BackupScheduleView : BaseEntity
    {
        private DateTime _startDate;
        private DateTime _nextBackupDate;
        private DateTime _lastModified;
        /// <summary>
        /// Hour, minute and type are three separate strings rather than one DateTime, and this
        /// class neither checks their ranges nor combines them.
        /// </summary>
        private string _startHsTime;
        private string _startMinTime;
        private string _startTypeTime;
        private string _frequency;
        private string _status;
        private string _statusDescription;
        private BaseEntity _user;
        private BaseEntity _location;

        public DateTime startDate { get => _startDate; set => _startDate = value; }
        public DateTime nextBackupDate { get => _nextBackupDate; set => _nextBackupDate = value; }
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
        public string startHsTime { get => _startHsTime; set => _startHsTime = value; }
        public string startMinTime { get => _startMinTime; set => _startMinTime = value; }
        public string startTypeTime { get => _startTypeTime; set => _startTypeTime = value; }
        public string frequency { get => _frequency; set => _frequency = value; }
        public string status { get => _status; set => _status = value; }
        public string statusDescription { get => _statusDescription; set => _statusDescription = value; }
        public BaseEntity User { get => _user; set => _user = value; }
        public BaseEntity Location { get => _location; set => _location = value; }
    }
}
