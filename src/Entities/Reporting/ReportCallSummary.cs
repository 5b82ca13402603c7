using System.Collections.Generic;
using valranix.Entities.Reporting;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportCallSummary
    {
        /// <summary>
        /// Trend points are NumberOfCallsByTime from the valranix.Entities.Reporting namespace, not
        /// this one. Both averages are float.
        /// </summary>
        private List<NumberOfCallsByTime> _reportCallTrendses;
        private float _callAvg;
        private float _holdAvg;

        public List<NumberOfCallsByTime> ReportCallTrendses
        {
            get { return _reportCallTrendses; }
            set { _reportCallTrendses = value; }
        }
        public float CallAvg
        {
            get { return _callAvg; }
            set { _callAvg = value; }
        }
        public float HoldAvg
        {
            get { return _holdAvg; }
            set { _holdAvg = value; }
        }
    }
}
