/*
 * Ties a version string to an Hid and an OperatorId, with no validation or defaults beyond null.
 */
namespace ValraNix.API.Entities
{
    public class ClientVersion : BaseEntity
    {
        private string _hid;
        private string _version;
        private string _operatorId;

        public string Hid
        {
            get => _hid;
            set => _hid = value;
        }

        public string Version
        {
            get => _version;
            set => _version = value;
        }

        public string OperatorId
        {
            get => _operatorId;
            set => _operatorId = value;
        }
    }
}
