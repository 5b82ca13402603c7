using System;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// A phone device: stored devices (DeviceModel, collection Device), devices found on a line through AXL
    /// (DevicesController) and the device of an Operator.
    /// </summary>
    public class Device : BaseEntity
    {
        // Field names for DeviceModel's string filters. They are the member names: the driver maps a member
        // name to its stored element name.
        public const string KeyId = "Id";
        public const string KeyName = "Name";
        public const string KeyDescription = "Description";
        public const string KeyHardwareID = "HardwareID";
        /// <summary>
        /// These keys must follow any rename of Id, Name, Description, HardwareID, TenantId or
        /// GroupId, since the compiler does not check a string filter.
        /// </summary>
        public const string KeyTenantId = "TenantId";
        public const string KeyGroupId = "GroupId";

        private string _number;
        private string _model;
        private string _partition;
        private string _hardwareID;
        private string _groupId;
        private string _groupName;
        private DateTime _lastModified;

        /// <summary>Directory number (extension) of the device's line.</summary>
        public string Number { get => _number; set => _number = value; }
        public string Model { get => _model; set => _model = value; }
        public string Partition { get => _partition; set => _partition = value; }
        public string HardwareID { get => _hardwareID; set => _hardwareID = value; }
        public string GroupId { get => _groupId; set => _groupId = value; }

        /// <summary>Filled from the group when listing (DeviceModel.GetDevicesByLimit).</summary>
        public string GroupName { get => _groupName; set => _groupName = value; }
        /// <summary>
        /// Not nullable: a device whose LastModified was never set holds DateTime.MinValue, not
        /// null.
        /// </summary>
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
    }
}
