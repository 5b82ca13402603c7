using System;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// A patient placed in a facility's room and bed, kept up to date from the HL7 ADT feed (Hl7PatientModel).
    /// </summary>
    public class HL7Patient
    {
        private string _id;
        private string _externalId;
        private string _facilityCode;
        private string _firstName;
        private string _lastName;
        private string _bed;
        private string _roomNumber;
        private string _hospital;
        private DateTime _createAt;
        private DateTime _updatedAt;

        /// <summary>
        /// Id and ExternalId are separate: the feed's patient id goes in ExternalId, not in Id.
        /// </summary>
        public string Id { get => _id; set => _id = value; }

        /// <summary>Patient id from the feed (PID-3.1).</summary>
        public string ExternalId { get => _externalId; set => _externalId = value; }
        public string FacilityCode { get => _facilityCode; set => _facilityCode = value; }
        public string FirstName { get => _firstName; set => _firstName = value; }
        public string LastName { get => _lastName; set => _lastName = value; }
        /// <summary>
        /// Bed and room are strings, so labels with letters, such as "12A", fit.
        /// </summary>
        public string Bed { get => _bed; set => _bed = value; }
        public string RoomNumber { get => _roomNumber; set => _roomNumber = value; }
        public string Hospital { get => _hospital; set => _hospital = value; }
        /// <summary>
        /// Spelled CreateAt, beside UpdatedAt; both are non-nullable, so an unset one holds
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreateAt { get => _createAt; set => _createAt = value; }
        public DateTime UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    }
}
