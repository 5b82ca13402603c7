/*
 * Holds one abandoned-call record as plain get/set properties over private fields, with no logic
 * or validation. Unlike most entities here it does not derive from BaseEntity, and its Id is a
 * numeric long rather than a string.
 */
using System;

namespace ValraNix.API.Entities
{
    public class AbandonedCall
    {
        private long _id;
        private DateTime _startDate;
        private string _calledNumber;
        private string _callANI;
        private string _operatorName;
        private DateTime _callAbandonedTime;
        /// <summary>
        /// Stored as a double; nothing in this class sets its unit or computes the average.
        /// </summary>
        private double _callTimeToAbandonAvg;

        public long Id { get => _id; set => _id = value; }
        public DateTime StartDate { get => _startDate; set => _startDate = value; }
        public string CalledNumber { get => _calledNumber; set => _calledNumber = value; }
        public string CallANI { get => _callANI; set => _callANI = value; }
        public string OperatorName { get => _operatorName; set => _operatorName = value; }
        public DateTime CallAbandonedTime { get => _callAbandonedTime; set => _callAbandonedTime = value; }
        public double CallTimeToAbandonAvg { get => _callTimeToAbandonAvg; set => _callTimeToAbandonAvg = value; }
    }
}
