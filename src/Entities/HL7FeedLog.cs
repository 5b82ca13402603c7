namespace ValraNix.API.Entities
{
    /// <summary>
    /// One received HL7 feed, as logged by Hl7PatientModel through HL7FeedLogModel.
    /// </summary>
    public class HL7FeedLog
    {
        private string _id;
        /// <summary>
        /// Ticks are 100-nanosecond units, 10,000,000 per second, so sorting by timestamp sorts by
        /// the time of logging.
        /// </summary>
        private long _timestamp;
        private string _pid;
        private string _facility;
        private string _type;
        private string _feedJson;

        public string Id { get => _id; set => _id = value; }

        /// <summary>DateTime.Ticks of the moment the feed was logged.</summary>
        public long timestamp { get => _timestamp; set => _timestamp = value; }
        public string pid { get => _pid; set => _pid = value; }
        public string facility { get => _facility; set => _facility = value; }
        public string type { get => _type; set => _type = value; }

        /// <summary>The HL7Feed serialized as JSON.</summary>
        public string feedJson { get => _feedJson; set => _feedJson = value; }
    }
}
