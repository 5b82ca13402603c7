/*
 * Holds the data for one scheduled job run as a mutable entity on top of BaseEntity. Every
 * property is a plain get/set over its own backing field, with no validation, conversion or
 * cross-field checks. The only logic is the constructor stamping LastModified, so callers must
 * keep related fields such as startDate and nextBackupDate consistent themselves.
 */
using System;

namespace ValraNix.API.Entities {
    public class Schedule : BaseEntity {
        DateTime _startDate;
        DateTime _nextBackupDate;
        /// <summary>
        /// The start time is kept as separate strings rather than a DateTime, so nothing here
        /// checks that they parse or fall in range; combining them is left to the caller.
        /// </summary>
        string _startHsTime;
        string _startMinTime;
        string _startTypeTime;
        string _frequency;
        JobErrorStatus _status;
        string _statusDescription;
        string _createdBy;
        DateTime _lastModified;
        string _groupName;
        string _groupJobName;
        string _identifier;

        public Schedule() {
            // Converting UtcNow to local time yields a DateTime with Kind Local, so a new Schedule
            // records the server's local clock, whereas SpeedDial stamps raw UTC.
            LastModified = DateTime.UtcNow.ToLocalTime();
        }

        public DateTime startDate {
            get { return _startDate; }
            set { _startDate = value; }
        }

        public DateTime nextBackupDate {
            get { return _nextBackupDate; }
            set { _nextBackupDate = value; }
        }

        public string startHsTime {
            get { return _startHsTime; }
            set { _startHsTime = value; }
        }

        public string startMinTime {
            get { return _startMinTime; }
            set { _startMinTime = value; }
        }

        public string startTypeTime {
            get { return _startTypeTime; }
            set { _startTypeTime = value; }
        }

        public string frequency {
            get { return _frequency; }
            set { _frequency = value; }
        }

        public JobErrorStatus status {
            get { return _status; }
            set { _status = value; }
        }

        public string statusDescription {
            get { return _statusDescription; }
            set { _statusDescription = value; }
        }

        public string createdBy {
            get { return _createdBy; }
            set { _createdBy = value; }
        }

        /// <summary>
        /// Only the constructor sets this automatically; changing other properties later does not
        /// refresh it, so code that edits a schedule must update it itself.
        /// </summary>
        public DateTime LastModified {
            get { return _lastModified; }
            set { _lastModified = value; }
        }

        public string groupName {
            get { return _groupName; }
            set { _groupName = value; }
        }

        public string groupJobName {
            get { return _groupJobName; }
            set { _groupJobName = value; }
        }

        public string identifier {
            get { return _identifier; }
            set { _identifier = value; }
        }
    }
}
