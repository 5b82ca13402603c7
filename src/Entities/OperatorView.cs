namespace ValraNix.API.Entities
{
    /// <summary>
    /// A flattened operator for lists. It adds extension and GroupName, which Operator itself does
    /// not hold.
    /// </summary>
    public class OperatorView : BaseEntity
    {
        private string _firstName;
        private string _lastName;
        private string _extension;
        private string _userId;
        private string _groupId;
        private string _groupName;

        public string firstName { get => _firstName; set => _firstName = value; }
        public string lastName { get => _lastName; set => _lastName = value; }
        public string extension { get => _extension; set => _extension = value; }
        public string userId { get => _userId; set => _userId = value; }
        public string GroupId { get => _groupId; set => _groupId = value; }
        public string GroupName { get => _groupName; set => _groupName = value; }
    }
}
