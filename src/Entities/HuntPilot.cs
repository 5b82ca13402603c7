namespace ValraNix.API.Entities
{
    /// <summary>
    /// Queue figures of one hunt pilot, from the queue server's performance counters (HuntsPilotController).
    /// </summary>
    public class HuntPilot
    {
        /// <summary>
        /// Number is text, so leading zeros and symbols in the pilot number are kept. The counts
        /// are stored as given.
        /// </summary>
        private string _number;
        private int _callsQueued;
        private int _lineGroupMembersAvailable;
        private int _longestCallWaitingInQueue;

        public string Number { get => _number; set => _number = value; }
        public int CallsQueued { get => _callsQueued; set => _callsQueued = value; }
        public int LineGroupMembersAvailable { get => _lineGroupMembersAvailable; set => _lineGroupMembersAvailable = value; }
        public int LongestCallWaitingInQueue { get => _longestCallWaitingInQueue; set => _longestCallWaitingInQueue = value; }
    }
}
