/*
 * Holds directory-source settings as a flat set of independent properties with no constructor,
 * defaults or validation, so each string starts as null and the boolean as false until assigned.
 */
namespace ValraNix.API.Entities
{
    public class ConfigurationDS
    {
        public string DirectorySourceType { get; set; }
        public string DirectorySourceRemoteCSVPath { get; set; }
        public string DirectorySourceLDAPAuthMethod { get; set; }
        public string DirectorySourceLDAPConnectionString { get; set; }
        public string DirectorySourceLDAPBasedn { get; set; }
        public string DirectorySourceLDAPProtocol { get; set; }
        public string DirectorySourceLDAPServer { get; set; }
        /// <summary>
        /// The port is kept as text, so empty or non-numeric values are accepted here with no range
        /// check.
        /// </summary>
        public string DirectorySourceLDAPPort { get; set; }
        public string DirectorySourceLDAPRoot { get; set; }
        public string DirectorySourceLDAPUsername { get; set; }
        public string DirectorySourceLDAPPassword { get; set; }
        public string DirectorySourceLDAPSearchFilter { get; set; }
        public string DirectorySourceLDAPFieldMapping { get; set; }
        /// <summary>
        /// The only non-string setting; it reads false when never assigned.
        /// </summary>
        public bool DirectorySourceUseSameSettingsAsConfig { get; set; }
        /// <summary>
        /// The three server slots are separate properties; nothing here requires filling them in
        /// order or forbids duplicates.
        /// </summary>
        public string DirectorySourceCUCM_Server_1 { get; set; }
        public string DirectorySourceCUCM_Server_2 { get; set; }
        public string DirectorySourceCUCM_Server_3 { get; set; }
        public string DirectorySourceCUCM_Username { get; set; }
        public string DirectorySourceCUCM_Password { get; set; }
        public string DirectorySourceAuthMethod { get; set; }
        public string DirectorySourceConnectionString { get; set; }
        public string DirectorySourceUsername { get; set; }
        public string DirectorySourcePassword { get; set; }
        public string DirectorySourceSearchFilter { get; set; }
        public string DirectorySourceFieldMapping { get; set; }
        public string DirectorySourceUDSUrl { get; set; }
        public string DirectorySourceId { get; set; }
    }
}
