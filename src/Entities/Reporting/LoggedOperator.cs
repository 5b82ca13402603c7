using System;

namespace ValraNix.API.Entities.Reporting
{
    public class LoggedOperator
    {
        /// <summary>
        /// Holds an OperatorView, so each entry carries the group name and extension along with the
        /// ids.
        /// </summary>
        private OperatorView _operator;
        private DateTime _lastLoggedDate;
        private DateTime? _lastLogoutDate;
        private string _ip;
        private bool _isLogout;
        private double _duration;
        private string _origin;

        public OperatorView Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }
        /// <summary>
        /// Non-nullable: when unset it reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastLoggedDate
        {
            get { return _lastLoggedDate; }
            set { _lastLoggedDate = value; }
        }
        // null while the operator is still logged in
        public DateTime? LastLogoutDate
        {
            get { return _lastLogoutDate; }
            set { _lastLogoutDate = value; }
        }
        public string Ip
        {
            get { return _ip; }
            set { _ip = value; }
        }
        /// <summary>
        /// Set apart from LastLogoutDate. Nothing here keeps the two consistent.
        /// </summary>
        public bool IsLogout
        {
            get { return _isLogout; }
            set { _isLogout = value; }
        }
        // session length in seconds
        public double Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }
        public string Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }
    }
}
