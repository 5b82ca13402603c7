using System;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// An LDAP server used to log admin users in (User.LdapConfig holds its id; SecurityService binds with it).
    /// </summary>
    public class LdapConfig : BaseEntity
    {
        private DateTime _lastModified;
        private string _ldapprotocol;
        private string _ldapserver;
        private string _ldapport;
        private string _ldapbasedn;
        private string _ldapuser;
        private string _ldappassword;
        private string _ldapfilter;

        /// <summary>
        /// Non-nullable: when unset it reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }

        /// <summary>"ldap" or "ldaps"; SecurityService takes "ldap" when empty.</summary>
        public string ldapprotocol { get => _ldapprotocol; set => _ldapprotocol = value; }
        /// <summary>
        /// Host only. The protocol and port are held in their own fields.
        /// </summary>
        public string ldapserver { get => _ldapserver; set => _ldapserver = value; }
        /// <summary>
        /// Kept as text. Nothing here checks that it is a number or within port range.
        /// </summary>
        public string ldapport { get => _ldapport; set => _ldapport = value; }
        public string ldapbasedn { get => _ldapbasedn; set => _ldapbasedn = value; }

        /// <summary>Service account (DN) that searches for the user.</summary>
        public string ldapuser { get => _ldapuser; set => _ldapuser = value; }

        /// <summary>Encrypted with EncryptProxy by LdapConfigModel.</summary>
        public string ldappassword { get => _ldappassword; set => _ldappassword = value; }

        /// <summary>Open filter prefix: SecurityService appends "(cn={user}))", e.g. "(&amp;(objectClass=user)".</summary>
        public string ldapfilter { get => _ldapfilter; set => _ldapfilter = value; }
    }
}
