namespace ValraNix.API.Entities
{
    /// <summary>
    /// The fields Hl7FeedController takes from one ADT message; logged as JSON in HL7FeedLog.feedJson.
    /// </summary>
    public class HL7Feed
    {
        /// <summary>
        /// Json.NET writes these lower-case property names as the keys of HL7FeedLog.feedJson, so
        /// renaming one changes the logged JSON.
        /// </summary>
        private string _id;
        private string _firstName;
        private string _lastName;
        private string _facility;
        private string _hospital;
        /// <summary>
        /// One field holds two values in turn (see type); code running before the trigger event is
        /// read sees the patient class.
        /// </summary>
        private string _type;
        private string _room;
        private string _bed;
        private string _fromHospital;
        private string _fromFacility;
        private string _fromRoom;
        private string _fromBed;

        /// <summary>Patient id (PID-3.1).</summary>
        public string id { get => _id; set => _id = value; }
        public string firstName { get => _firstName; set => _firstName = value; }
        public string lastName { get => _lastName; set => _lastName = value; }

        /// <summary>Facility host code (EVN-6).</summary>
        public string facility { get => _facility; set => _facility = value; }
        public string hospital { get => _hospital; set => _hospital = value; }

        /// <summary>Patient class (PV1-2) while the prior location is read, then the trigger event (MSH-9.2) Hl7PatientModel switches on.</summary>
        public string type { get => _type; set => _type = value; }
        public string room { get => _room; set => _room = value; }
        public string bed { get => _bed; set => _bed = value; }

        /// <summary>Prior location (PV1-6), for transfers.</summary>
        public string fromHospital { get => _fromHospital; set => _fromHospital = value; }
        public string fromFacility { get => _fromFacility; set => _fromFacility = value; }
        public string fromRoom { get => _fromRoom; set => _fromRoom = value; }
        public string fromBed { get => _fromBed; set => _fromBed = value; }
    }
}
