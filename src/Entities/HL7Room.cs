namespace ValraNix.API.Entities
{
    /// <summary>
    /// A bed of an HL7 facility, with the phone number that reaches it. Embedded in HL7Facility.Rooms;
    /// imported from CSV through HL7RoomCSVClassMap.
    /// </summary>
    public class HL7Room
    {
        /// <summary>
        /// The setters store any value as given, null or empty included. Nothing here checks the
        /// phone number's format or that Bed and RoomNumber agree.
        /// </summary>
        private string _facilityCode;
        private string _hospital;
        private string _bed;
        private string _phoneNumber;
        private string _roomNumber;

        /// <summary>Set to the facility's Name when the room is added to a facility.</summary>
        public string FacilityCode { get => _facilityCode; set => _facilityCode = value; }

        /// <summary>Set to the facility's Hospital when the room is added to a facility.</summary>
        public string Hospital { get => _hospital; set => _hospital = value; }

        public string Bed { get => _bed; set => _bed = value; }
        public string PhoneNumber { get => _phoneNumber; set => _phoneNumber = value; }
        public string RoomNumber { get => _roomNumber; set => _roomNumber = value; }
    }
}
