using ValraNix.API.Entities.Reporting;
using System.Collections.Generic;
using ValraNix.API.Entities;
using log4net;

namespace ValraNix.API.Procesors.Report
{
    public class EmergencyCallsByGroupProcessor
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This method will read all events that match given filters and put together a list of 
        /// entries to be printed in the report.
        /// </summary>
        /// <param name="emergencyEventWebs">List of all events that match given filters</param>
        public static void ProcessEmergencyCallsByGroupIdWeb(List<ConsoleEventWeb> emergencyEventWebs, List<ReportEmergencyCallByGroup> emergencyCallByGroups)
        {
            // Reading Count here makes a null event list throw before any entry is added.
            log.Debug("ProcessEmergencyCallsByGroupIdWeb():: emergencyEventWebs - " + emergencyEventWebs.Count + " emergency calls\n");

            ConsoleEventWeb e;
            ReportEmergencyCallByGroup call;
            // Loop while there are more events to process
            for (int eventIndex = 0; eventIndex < emergencyEventWebs.Count; eventIndex++)
            {
                e = emergencyEventWebs[eventIndex];

                call = new ReportEmergencyCallByGroup();
                call.Calling = e.CallingAddress;
                call.StartAtTime = e.Start;
                // Any direction other than INCOMING or OUTGOING leaves Direction as the new entry
                // starts with.
                if (e.Direction == ConnectionDirection.INCOMING)
                {
                    call.Direction = "Incoming";
                }
                else if (e.Direction == ConnectionDirection.OUTGOING)
                {
                    call.Direction = "Outgoing";
                }
                call.Called = e.CalledAddress;
                // Entries are appended, so anything already in emergencyCallByGroups is kept, and
                // new rows follow the order of the input events, one row per event.
                emergencyCallByGroups.Add(call);
            }

        }
    }
}
