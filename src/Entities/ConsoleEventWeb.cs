using System;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// Event sent by the web console (api/V2/consoleEvent); stored in the ConsoleEventWeb collection.
    /// Start/StartTime and CallStatus/Status are two names of one value each (the code filters on
    /// both names); both names are stored, always with the same value, so every filter finds it.
    /// </summary>
    public class ConsoleEventWeb
    {
        private string _id;
        private string _tenantId;
        private string _operatorId;
        private int _ciscoCallId;
        private int _ciscoConnectionId;
        private string _eventName;
        private string _eventType;
        private ConnectionStateWeb _callEventType;
        private CallStatus _callStatus;
        private ConnectionDirection _direction;
        private string _caller;
        private string _calledAddress;
        private string _callingAddress;
        private string _transferNumber;
        private bool _ec;
        private DateTime _start;

        /// <summary>
        /// Under the MongoDB driver's default naming convention, a property named Id maps to the
        /// document _id.
        /// </summary>
        public string Id { get => _id; set => _id = value; }
        public string TenantId { get => _tenantId; set => _tenantId = value; }
        public string OperatorId { get => _operatorId; set => _operatorId = value; }
        /// <summary>
        /// The Cisco call and connection ids are ints and read 0 when the event did not carry them.
        /// </summary>
        public int CiscoCallId { get => _ciscoCallId; set => _ciscoCallId = value; }
        public int CiscoConnectionId { get => _ciscoConnectionId; set => _ciscoConnectionId = value; }
        public string EventName { get => _eventName; set => _eventName = value; }
        /// <summary>
        /// EventType is free text; CallEventType holds a ConnectionStateWeb value, not a CallType.
        /// </summary>
        public string EventType { get => _eventType; set => _eventType = value; }
        public ConnectionStateWeb CallEventType { get => _callEventType; set => _callEventType = value; }
        public CallStatus CallStatus { get => _callStatus; set => _callStatus = value; }
        /// <summary>
        /// Setting either CallStatus or Status changes both, because they share _callStatus.
        /// </summary>
        public CallStatus Status { get => _callStatus; set => _callStatus = value; }
        public ConnectionDirection Direction { get => _direction; set => _direction = value; }
        public string Caller { get => _caller; set => _caller = value; }
        public string CalledAddress { get => _calledAddress; set => _calledAddress = value; }
        public string CallingAddress { get => _callingAddress; set => _callingAddress = value; }
        public string TransferNumber { get => _transferNumber; set => _transferNumber = value; }

        // Emergency call flag (see Constants.EC_EMERGENGY_CALL).
        public bool EC { get => _ec; set => _ec = value; }

        public DateTime Start { get => _start; set => _start = value; }
        public DateTime StartTime { get => _start; set => _start = value; }
    }
}
