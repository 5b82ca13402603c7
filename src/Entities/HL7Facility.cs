using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// A facility (ward) whose patients come in through the HL7 ADT feed; HostCode is the code the feed names (EVN-6).
    /// </summary>
    public class HL7Facility : BaseEntity
    {
        private string _hospital;
        private string _hostCode;
        private DateTime _lastModified;
        private List<HL7Room> _rooms;

        public string Hospital { get => _hospital; set => _hospital = value; }
        public string HostCode { get => _hostCode; set => _hostCode = value; }
        /// <summary>
        /// Not nullable: an unset LastModified holds DateTime.MinValue.
        /// </summary>
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
        /// <summary>
        /// Null until assigned; a stored facility without rooms reads back null, not an empty list.
        /// </summary>
        public List<HL7Room> Rooms { get => _rooms; set => _rooms = value; }
    }
}
