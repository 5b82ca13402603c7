/*
 * Holds one summary for the time window from StartTime to EndTime. It has integer counts of
 * answered and abandoned calls and double-valued durations and maxima, each a plain get/set
 * property over a private field.
 */
using System;

namespace ValraNix.API.Entities
{
    public class SummaryAnswdVsAband
    {
        /// <summary>
        /// The setters do no validation, so nothing keeps EndTime after StartTime or the counts
        /// non-negative.
        /// </summary>
        private DateTime _startTime;
        private DateTime _endTime;
        /// <summary>
        /// Counts start at zero until set, and the double fields start at 0.0.
        /// </summary>
        private int _amountAnswered;
        private int _amountAbandoned;
        private int _amountAbandonedAfter12;
        /// <summary>
        /// The durations and maxima are doubles with no unit fixed in this class, so the code that
        /// fills them decides how they are measured.
        /// </summary>
        private double _callDuration;
        private double _abandonedWaitDuration;
        private double _waitTimeToBeAnswered;
        private double _abandWaitMax ;
        private double _answdWaitMax;
        private double _talkOnCallMax;

        public DateTime StartTime { get => _startTime; set => _startTime = value; }
        public DateTime EndTime { get => _endTime; set => _endTime = value; }
        public int AmountAnswered { get => _amountAnswered; set => _amountAnswered = value; }
        public int AmountAbandoned { get => _amountAbandoned; set => _amountAbandoned = value; }
        public int AmountAbandonedAfter12 { get => _amountAbandonedAfter12; set => _amountAbandonedAfter12 = value; }
        public double CallDuration { get => _callDuration; set => _callDuration = value; }
        public double AbandonedWaitDuration { get => _abandonedWaitDuration; set => _abandonedWaitDuration = value; }
        public double WaitTimeToBeAnswered { get => _waitTimeToBeAnswered; set => _waitTimeToBeAnswered = value; }
        public double AbandWaitMax { get => _abandWaitMax; set => _abandWaitMax = value; }
        public double AnswdWaitMax { get => _answdWaitMax; set => _answdWaitMax = value; }
        public double TalkOnCallMax { get => _talkOnCallMax; set => _talkOnCallMax = value; }
    }
}
