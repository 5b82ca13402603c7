/*
 * Checks a user's credentials against an LDAP directory in two stages. A service account binds and
 * searches for entries whose cn matches the escaped user name, then each match's DN is bound with
 * the supplied password. Settings come from the constructor, and IsUserValid opens and closes its
 * own connections on each call.
 */
using System.Threading.Tasks;
using Novell.Directory.Ldap;
using ValraNix.API.Services;

namespace mirovik.console.services {
    public class LDAP {
        
        private string ldapServerValue;
        
        private string ldapPortValue;
        
        private string ldapBaseDNValue;
        
        private string ldapUserNameValue;
        
        private string ldapPasswordValue;
        
        private string ldapFilterValue;
        
        private string userValue;
        
        private string workspaceValue;
        
        private string ldapServer {
            get {
                return this.ldapServerValue;
            }
            set {
                this.ldapServerValue = value;
            }
        }
        
        private string ldapPort {
            get {
                return this.ldapPortValue;
            }
            set {
                this.ldapPortValue = value;
            }
        }
        
        private string ldapBaseDN {
            get {
                return this.ldapBaseDNValue;
            }
            set {
                this.ldapBaseDNValue = value;
            }
        }
        
        private string ldapUserName {
            get {
                return this.ldapUserNameValue;
            }
            set {
                this.ldapUserNameValue = value;
            }
        }
        
        private string ldapPassword {
            get {
                return this.ldapPasswordValue;
            }
            set {
                this.ldapPasswordValue = value;
            }
        }
        
        private string ldapFilter {
            get {
                return this.ldapFilterValue;
            }
            set {
                this.ldapFilterValue = value;
            }
        }
        
        private string user {
            get {
                return this.userValue;
            }
            set {
                this.userValue = value;
            }
        }
        
        private string _workspace {
            get {
                return this.workspaceValue;
            }
            set {
                this.workspaceValue = value;
            }
        }
        
        /// <summary>
        /// Only stores the settings; no connection is made until IsUserValid runs.
        /// </summary>
        public LDAP(string ldapserver, string ldapport, string ldapbasedn, string ldapuser, string ldappassword, string ldapfilter) {
            this.ldapServer = ldapserver;
            this.ldapPort = ldapport;
            this.ldapUserName = ldapuser;
            this.ldapFilter = ldapfilter;
            this.ldapPassword = ldappassword;
            this.ldapBaseDN = ldapbasedn;
        }
        
        /// <summary>
        /// Runs the blocking LDAP work on the thread pool and yields true as soon as any matching
        /// entry accepts the password, false otherwise.
        /// </summary>
        public Task<bool> IsUserValid(string userName, string Password) {
            return Task.Run(() => {
                LdapConnection serviceConnection = LDAPService.GetLDAPConnection("ldap", this.ldapServer, this.ldapPort, this.ldapUserName, this.ldapPassword);
                // A null service connection counts as a failed check rather than an error.
                if (serviceConnection == null) {
                    return false;
                }
                try {
                    string name = SecurityService.EscapeLdapFilterValue(userName);
                    // With no filter, "jdoe" gives "(cn=jdoe)"; a filter of "(&(objectClass=user)"
                    // gives "(&(objectClass=user)(cn=jdoe))", so the configured filter must open
                    // the group the trailing parenthesis closes. It is also the format string, so
                    // braces in it are read as format items.
                    string query = string.IsNullOrEmpty(this.ldapFilter) ? string.Format("(cn={0})", name) : string.Format(this.ldapFilter + "(cn={0}))", name);
                    // Searches the whole subtree under the base DN for attribute names only, since
                    // just each entry's DN is used.
                    LdapSearchResults results = serviceConnection.Search(this.ldapBaseDN, LdapConnection.ScopeSub, query, null, true);
                    while (results.HasMore()) {
                        // Binding as the found DN with the caller's password is the credential
                        // check; a failed bind moves on to the next match.
                        LdapConnection userConn = LDAPService.GetLDAPConnection("ldap", this.ldapServer, this.ldapPort, results.Next().Dn, Password);
                        if (userConn != null) {
                            userConn.Disconnect();
                            return true;
                        }
                    }
                    return false;
                } finally {
                    // Runs on every exit path, including an early true return or an exception.
                    serviceConnection.Disconnect();
                }
            });
        }
    }
}
