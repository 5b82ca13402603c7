/*
 * Carries one raw call record for a call dump report: the two parties, start and end times, a call
 * type string, and whether and when the call was held and transferred. It has no logic, so every
 * value comes from whoever fills it.
 */
using System;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportDumpCalls
    {
        #region Get/Set
        private string _caller;
        private string _receiver;
        private DateTime _startTime;
        private DateTime _endTime;
        private string _type;
        /// <summary>
        /// The hold flag and the hold start and end times are set independently. An unset DateTime
        /// stays DateTime.MinValue, so the times only mean something where WasHeld is true.
        /// </summary>
        private bool _wasHeld;
        private DateTime _holdStartTime;
        private DateTime _holdEndTime;
        /// <summary>
        /// The same applies to transfers: nothing links WasTransferred to the transfer start and
        /// end times.
        /// </summary>
        private bool _wasTransferred;
        private DateTime _transferredStartTime;
        private DateTime _transferredEndTime;


        public string Caller
        {
            get { return _caller; }
            set { _caller = value; }
        }
        public string Receiver
        {
            get { return _receiver; }
            set { _receiver = value; }
        }
        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }
        public DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public bool WasHeld
        {
            get { return _wasHeld; }
            set { _wasHeld = value; }
        }
        public DateTime HoldStartTime
        {
            get { return _holdStartTime; }
            set { _holdStartTime = value; }
        }
        public DateTime HoldEndTime
        {
            get { return _holdEndTime; }
            set { _holdEndTime = value; }
        }
        public bool WasTransferred
        {
            get { return _wasTransferred; }
            set { _wasTransferred = value; }
        }
        public DateTime TransferredStartTime
        {
            get { return _transferredStartTime; }
            set { _transferredStartTime = value; }
        }
        public DateTime TransferredEndTime
        {
            get { return _transferredEndTime; }
            set { _transferredEndTime = value; }
        }

        #endregion
    }
}
