/*
 * Holds one console event as a mutable record, with a private backing field and a get/set property
 * for each value. The MongoDB driver maps the public properties to the stored document. Origin is
 * marked BsonIgnore, so the shared origin value is stored only once, under "origin". The values
 * fall into groups: identity (Id, tenant, operator), event naming (EventName, the EventType string
 * and the Type enum), call details (numbers, parties, direction, times and status), the Ext and
 * Dest flags, and network and node values.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// Event sent by the desktop console (api/consoleEvent); stored in the ConsoleEvent collection.
    /// </summary>
    public class ConsoleEvent
    {
        /// <summary>
        /// Backs Id; ConsoleEventModel.AddConsoleEvent replaces it with a new ObjectId string
        /// before inserting, and UpdateConsoleEvent overwrites it with the id being replaced.
        /// </summary>
        private string _id;
        private string _tenantId;
        private string _operatorId;
        /// <summary>
        /// ConsoleEventModel compares this with EventName enum names such as LOGIN, LOGOUT, END and
        /// BUTTON_PRESS, so it must match them exactly for session pairing and duplicate checks to
        /// work.
        /// </summary>
        private string _eventName;
        /// <summary>
        /// A free-text kind kept apart from _type below; the two are never synchronised.
        /// </summary>
        private string _eventType;
        private EventType _type;
        /// <summary>
        /// Shared by both origin and Origin, so setting either one changes the value the other
        /// returns.
        /// </summary>
        private string _origin;
        private string _interface;
        private string _message;
        /// <summary>
        /// An int, so events without a call keep the default 0; the synthetic LOGOUT events built
        /// by ConsoleEventModel.LogoutHangUsers leave it at 0.
        /// </summary>
        private int _callId;
        private string _callerIdNumber;
        private string _callerIdName;
        private string _calledNumber;
        private string _callingNumber;
        private string _remoteNumber;
        private string _transferNumber;
        /// <summary>
        /// Part of the key ConsoleEventModel uses to drop duplicate call events, together with
        /// CallId, OperatorId and EventName.
        /// </summary>
        private string _monitoredNumber;
        private string _direction;
        private string _party;
        private string _otherParty;
        /// <summary>
        /// Left unset, this stays at DateTime.MinValue; the model's range queries, sorting, session
        /// pairing and retention deletes all filter on StartTime.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Only GetCallsBetweenByStatusAndCaller filters on EndTime; every other time query uses
        /// StartTime.
        /// </summary>
        private DateTime _endTime;
        private CallStatus _status;
        private string _statusText;
        private string _reasonCode;
        private bool _extTransferOutgoing;
        private bool _extTransferIncoming;
        private bool _extForwardOutgoing;
        private bool _extTransferOutgoingDNIS;
        private bool _extConference;
        private bool _extHold;
        private bool _extPark;
        private bool _destTransfered;
        private bool _destAnomaly;
        private string _networkId;
        /// <summary>
        /// In the model's session logic, login and logout events are paired by IP; GetLoggedUsers
        /// pairs them by IP alone.
        /// </summary>
        private string _ip;
        private string _nodeId;
        private string _startRobinConnectionId;

        public string Id { get => _id; set => _id = value; }
        public string TenantId { get => _tenantId; set => _tenantId = value; }
        public string OperatorId { get => _operatorId; set => _operatorId = value; }
        public string EventName { get => _eventName; set => _eventName = value; }
        public string EventType { get => _eventType; set => _eventType = value; }
        public EventType Type { get => _type; set => _type = value; }

        // Where the event comes from (e.g. "NA" for events written by the server itself).
        public string origin { get => _origin; set => _origin = value; }

        // Same value as origin under its PascalCase name (read by ConsoleEventModel); stored once, as "origin".
        [BsonIgnore]
        public string Origin { get => _origin; set => _origin = value; }

        public string Interface { get => _interface; set => _interface = value; }
        public string Message { get => _message; set => _message = value; }
        public int CallId { get => _callId; set => _callId = value; }
        public string CallerIdNumber { get => _callerIdNumber; set => _callerIdNumber = value; }
        public string CallerIdName { get => _callerIdName; set => _callerIdName = value; }
        public string CalledNumber { get => _calledNumber; set => _calledNumber = value; }
        public string CallingNumber { get => _callingNumber; set => _callingNumber = value; }
        public string RemoteNumber { get => _remoteNumber; set => _remoteNumber = value; }
        public string TransferNumber { get => _transferNumber; set => _transferNumber = value; }
        public string MonitoredNumber { get => _monitoredNumber; set => _monitoredNumber = value; }
        public string Direction { get => _direction; set => _direction = value; }
        public string Party { get => _party; set => _party = value; }
        public string OtherParty { get => _otherParty; set => _otherParty = value; }
        public DateTime StartTime { get => _startTime; set => _startTime = value; }
        public DateTime EndTime { get => _endTime; set => _endTime = value; }
        /// <summary>
        /// Matched by equality in GetCallsBetweenByStatusAndCaller.
        /// </summary>
        public CallStatus Status { get => _status; set => _status = value; }
        public string StatusText { get => _statusText; set => _statusText = value; }
        public string ReasonCode { get => _reasonCode; set => _reasonCode = value; }
        public bool ExtTransferOutgoing { get => _extTransferOutgoing; set => _extTransferOutgoing = value; }
        public bool ExtTransferIncoming { get => _extTransferIncoming; set => _extTransferIncoming = value; }
        public bool ExtForwardOutgoing { get => _extForwardOutgoing; set => _extForwardOutgoing = value; }
        public bool ExtTransferOutgoingDNIS { get => _extTransferOutgoingDNIS; set => _extTransferOutgoingDNIS = value; }
        public bool ExtConference { get => _extConference; set => _extConference = value; }
        public bool ExtHold { get => _extHold; set => _extHold = value; }
        public bool ExtPark { get => _extPark; set => _extPark = value; }
        public bool DestTransfered { get => _destTransfered; set => _destTransfered = value; }
        public bool DestAnomaly { get => _destAnomaly; set => _destAnomaly = value; }
        public string NetworkId { get => _networkId; set => _networkId = value; }
        public string Ip { get => _ip; set => _ip = value; }
        public string NodeId { get => _nodeId; set => _nodeId = value; }
        public string StartRobinConnectionId { get => _startRobinConnectionId; set => _startRobinConnectionId = value; }
    }
}
