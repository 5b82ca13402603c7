using System;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// What the directory source routes return to the admin client. It carries every setting of the source,
    /// the password as stored (encrypted): the admin sends it back unchanged on update, and
    /// DirectorySourceModel.UpdateDirectorySource keeps it when it equals the stored one.
    /// </summary>
    public class DirectorySourceView : BaseEntity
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
        /// Copies field by field: a setting added to DirectorySource must be added here as well, or
        /// the view returns it unset.
        /// </summary>
        public DirectorySourceView(DirectorySource source)
        {
            // Throws at once on null instead of failing part-way through the copy.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            // Id, Name, Description and TenantId come from BaseEntity; any other BaseEntity member
            // keeps its default in the view.
            Id = source.Id;
            Name = source.Name;
            Description = source.Description;
            TenantId = source.TenantId;
            _directorySourceType = source.DirectorySourceType;
            _username = source.Username;
            _password = source.Password;
            _connectionString = source.ConnectionString;
            _fieldMapping = source.FieldMapping;
            _searchFilter = source.SearchFilter;
            _remoteCSVPath = source.RemoteCSVPath;
            _hl7CsvName = source.Hl7CsvName;
            _udsUrl = source.UDSUrl;
            _ldapprotocol = source.ldapprotocol;
            _ldapserver = source.ldapserver;
            _ldapport = source.ldapport;
            _ldapbasedn = source.ldapbasedn;
            _ldaproot = source.ldaproot;
        }

        /// <summary>
        /// No converter attribute is needed here: the StringEnumConverter on the enum type makes
        /// Json.NET send the name.
        /// </summary>
        public DirectorySourceType DirectorySourceType { get => _directorySourceType; set => _directorySourceType = value; }
        public string Username { get => _username; set => _username = value; }
        public string Password { get => _password; set => _password = value; }
        public string ConnectionString { get => _connectionString; set => _connectionString = value; }
        public string FieldMapping { get => _fieldMapping; set => _fieldMapping = value; }
        public string SearchFilter { get => _searchFilter; set => _searchFilter = value; }
        public string RemoteCSVPath { get => _remoteCSVPath; set => _remoteCSVPath = value; }
        public string Hl7CsvName { get => _hl7CsvName; set => _hl7CsvName = value; }
        public string UDSUrl { get => _udsUrl; set => _udsUrl = value; }
        public string ldapprotocol { get => _ldapprotocol; set => _ldapprotocol = value; }
        public string ldapserver { get => _ldapserver; set => _ldapserver = value; }
        public string ldapport { get => _ldapport; set => _ldapport = value; }
        public string ldapbasedn { get => _ldapbasedn; set => _ldapbasedn = value; }
        public string ldaproot { get => _ldaproot; set => _ldaproot = value; }
    }
}
