/*
 * Carries a report's start and end time as raw strings; nothing here parses them or checks that
 * the start comes before the end.
 */
namespace ValraNix.API.Entities.Reporting
{
    public class ReportFilter
    {
        private string _startTime;
        private string _endTime;
        public string startTime 
        { 
            get { return _startTime; }
            set { _startTime = value; } 
        }
        public string endTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }
    }
}
