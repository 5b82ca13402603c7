/*
 * Wraps a list of TrafficAnalysis rows for a report.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportTrafficAnalysis
    {
        List<TrafficAnalysis> trafficAnalysis;

        public ReportTrafficAnalysis()
        {
            // The list starts empty so rows can be added without a null check, though the setter
            // can replace it.
            this.TrafficAnalysis = new List<TrafficAnalysis>();
        }
        public List<TrafficAnalysis> TrafficAnalysis { get => trafficAnalysis; set => trafficAnalysis = value; }
    }
}
