/*
 * Defines the speed-dial data shapes. SpeedDial ties an owner and a privacy flag to a list of
 * directory user entries. SpeedDialDirectoryUser is a flat record of strings for each contact, and
 * SpeedDialDirectoryUserList wraps a bare list of them. SpeedDialView is a lighter BaseEntity that
 * carries only a timestamp and a flag instead of the list. All of them are plain property bags
 * with no validation, and no list here is created by its owner, so each stays null until assigned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;


namespace ValraNix.API.Entities {

    public class SpeedDial : BaseEntity {

        string _owner;
        DateTime _updated;
        /// <summary>
        /// The constructor does not create this list, so SpeedDialDirectoryUsers returns null
        /// rather than an empty list until a caller assigns one.
        /// </summary>
        List<SpeedDialDirectoryUser> _speedDials;
        bool _isPrivate;

        public SpeedDial() {
            // Stamps construction time in UTC (Kind Utc), unlike Schedule, which stores local
            // time, so the two LastModified values are not on the same clock.
            LastModified = DateTime.UtcNow;
        }

        public string Owner {
            get { return _owner; }
            set { _owner = value; }
        }

        public DateTime LastModified {
            get { return _updated; }
            set { _updated = value; }
        }

        public List<SpeedDialDirectoryUser> SpeedDialDirectoryUsers {
            get { return _speedDials; }
            set { _speedDials = value; }
        }

        public bool IsPrivate {
            get { return _isPrivate; }
            set { _isPrivate = value; }
        }
    }

    public class SpeedDialDirectoryUser {

        string _id;
        string _email;
        string _exchangeStatus;
        string _department;
        string _partition;
        /// <summary>
        /// Number and NumberView are stored independently; nothing here derives one from the other
        /// or keeps them in sync.
        /// </summary>
        string _number;
        string _numberView;
        string _name;
        string _displayName;

        /// <summary>
        /// Leaves every field null; callers fill each property explicitly.
        /// </summary>
        public SpeedDialDirectoryUser() {

        }

        public string Id {
            get { return _id; }
            set { _id = value; }
        }

        public string Email {
            get { return _email; }
            set { _email = value; }
        }

        public string ExchangeStatus {
            get { return _exchangeStatus; }
            set { _exchangeStatus = value; }
        }

        public string Department {
            get { return _department; }
            set { _department = value; }
        }

        public string Partition {
            get { return _partition; }
            set { _partition = value; }
        }

        public string Number {
            get { return _number; }
            set { _number = value; }
        }

        public string NumberView {
            get { return _numberView; }
            set { _numberView = value; }
        }

        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        public string DisplayName {
            get { return _displayName; }
            set { _displayName = value; }
        }
    }

    public class SpeedDialDirectoryUserList {

        /// <summary>
        /// Stays null until set, since the class has no constructor that creates it.
        /// </summary>
        List<SpeedDialDirectoryUser> _speedDialList;

        public List<SpeedDialDirectoryUser> SpeedDialList {
            get { return _speedDialList; }
            set { _speedDialList = value; }
        }
    }

    public class SpeedDialView : BaseEntity {

        DateTime _updated;
        bool _hasSpeedDials;

        /// <summary>
        /// This class has no constructor stamping this value, so it is DateTime.MinValue until
        /// assigned.
        /// </summary>
        public DateTime LastModified {
            get { return _updated; }
            set { _updated = value; }
        }

        /// <summary>
        /// Stored as given and not computed from any SpeedDial list, so it is only as accurate as
        /// whoever sets it.
        /// </summary>
        public bool HasSpeedDialUsers {
            get { return _hasSpeedDials; }
            set { _hasSpeedDials = value; }
        }
    }
}
