/*
 * Bundles separate time series for calls, parked, hold and transferred with a combined All series
 * in one report object.
 */
using System.Collections.Generic;
using valranix.Entities.Reporting;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportCallsParkedHoldAndTransferInOne
    {

        private List<NumberOfCallsByTime> _all;
        /// <summary>
        /// These four are public fields rather than properties and start null until a caller fills
        /// them.
        /// </summary>
        public List<ReportCallTypeByTime> Calls;
        public List<ReportCallTypeByTime> Parked;
        public List<ReportCallTypeByTime> Hold;
        public List<ReportCallTypeByTime> Transferred;

        public List<NumberOfCallsByTime> All
        {
            get
            {
                return _all;
            }
            set
            {
                _all = value;
            }
        }
    }
}
