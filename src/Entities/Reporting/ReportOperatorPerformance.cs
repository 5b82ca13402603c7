/*
 * Groups an abandoned-after threshold, kept as text, with a list of answered-versus-abandoned
 * entries per period. The entries implement IComparable, so the list can be ordered with Sort; it
 * is null until assigned.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportOperatorPerformance
    {
        private string _abandonedAfter;
        private List<ReportOverallAnsweredVsAbandoned> _ReportOverallAnsweredVsAbandoned;

        public string AbandonedAfter
        {
            get { return _abandonedAfter; }
            set { _abandonedAfter = value; }
        }

        public List<ReportOverallAnsweredVsAbandoned> ReportOverallAnsweredVsAbandoned
        {
            get { return _ReportOverallAnsweredVsAbandoned; }
            set { _ReportOverallAnsweredVsAbandoned = value; }
        }
    }
}
