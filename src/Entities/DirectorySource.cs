using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// One class holds the settings of every kind of source; DirectorySourceView copies each field
    /// and must follow any field added here.
    /// </summary>
    public class DirectorySource : BaseEntity
    {
        private DirectorySourceType _directorySourceType;
        private string _username;
        private string _password;
        private string _connectionString;
        private string _fieldMapping;
        private string _searchFilter;
        private string _remoteCSVPath;
        private string _hl7CsvName;
        private string _udsUrl;
        private string _ldapprotocol;
        private string _ldapserver;
        private string _ldapport;
        private string _ldapbasedn;
        private string _ldaproot;

        /// <summary>
        /// Stored as its name: DirectorySourceModel filters "directorySourceType" with strings ("HL7", "CUCM", type.ToString()).
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public DirectorySourceType DirectorySourceType { get => _directorySourceType; set => _directorySourceType = value; }

        public string Username { get => _username; set => _username = value; }

        /// <summary>Encrypted with EncryptProxy by DirectorySourceModel.</summary>
        public string Password { get => _password; set => _password = value; }

        public string ConnectionString { get => _connectionString; set => _connectionString = value; }
        public string FieldMapping { get => _fieldMapping; set => _fieldMapping = value; }
        public string SearchFilter { get => _searchFilter; set => _searchFilter = value; }

        /// <summary>Name (without ".csv") of the uploaded directory CSV file (ConfigCsvController).</summary>
        public string RemoteCSVPath { get => _remoteCSVPath; set => _remoteCSVPath = value; }

        /// <summary>Field "hl7CsvName", filtered by DirectorySourceModel.ExistDirectorySourceByCSV.</summary>
        public string Hl7CsvName { get => _hl7CsvName; set => _hl7CsvName = value; }

        public string UDSUrl { get => _udsUrl; set => _udsUrl = value; }

        /// <summary>
        /// The driver stores each member under its own name, so renaming one of these lower-case
        /// properties leaves the value in existing documents unread.
        /// </summary>
        public string ldapprotocol { get => _ldapprotocol; set => _ldapprotocol = value; }
        public string ldapserver { get => _ldapserver; set => _ldapserver = value; }
        /// <summary>
        /// A string, not a number: an empty or non-numeric port is stored as given and has to be
        /// parsed where it is used.
        /// </summary>
        public string ldapport { get => _ldapport; set => _ldapport = value; }
        public string ldapbasedn { get => _ldapbasedn; set => _ldapbasedn = value; }
        public string ldaproot { get => _ldaproot; set => _ldaproot = value; }
    }
}
