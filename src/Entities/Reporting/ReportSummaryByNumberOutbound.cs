/*
 * Holds one summary row per called number for outbound calls: its call type, total calls, average
 * calls per range, and average and total call duration.
 */
namespace ValraNix.API.Entities.Reporting
{
    public class ReportSummaryByNumberOutbound
    {
        private string _calledNumber;
        private string _callType;
        private int _totalCalls;
        private double _avgCallsPerRange;
        private double _avgCallsDuration;
        private double _totalCallDuration;
        public string CalledNumber
        {
            get { return _calledNumber; }
            set { _calledNumber = value; }
        }
        public string CallType
        {
            get { return _callType; }
            set { _callType = value; }
        }
        public int TotalCalls
        {
            get { return _totalCalls; }
            set { _totalCalls = value; }
        }
        /// <summary>
        /// The averages and the total duration are stored as given. This class does not derive
        /// AvgCallsDuration from TotalCallDuration and TotalCalls, so a zero call count causes no
        /// division here.
        /// </summary>
        public double AvgCallsPerRange
        {
            get { return _avgCallsPerRange; }
            set { _avgCallsPerRange = value; }
        }
        public double AvgCallsDuration
        {
            get { return _avgCallsDuration; }
            set { _avgCallsDuration = value; }
        }
        public double TotalCallDuration
        {
            get { return _totalCallDuration; }
            set { _totalCallDuration = value; }
        }
    }
}
