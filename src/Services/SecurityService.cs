/*
 * Authenticates a user either against a locally stored encrypted password or through an LDAP bind.
 * On success it stores a freshly generated token in user.AuthToken; any rejection throws
 * UnauthorizedAccessException. The LDAP path binds with the configured service account, searches
 * for the user's cn, and then tries to bind as each matching DN with the supplied password.
 * EscapeLdapFilterValue keeps the user name from altering the search filter.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using Novell.Directory.Ldap;
using System;
using System.Text;
using log4net;
using System.Reflection;
using valranix.Services.security;
using Quartz.Util;

namespace ValraNix.API.Services
{
    public class SecurityService
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static void LocalUserAuthenticationProcess(User user, string password, string email)
        {
            // The supplied password is encrypted and compared with the stored value; a null on
            // either side is rejected before encryption is attempted.
            if (user.Password == null || password == null || user.Password != EncryptProxy.Encrypt(password))
            {
                log.Debug("Error-Password doesn't match");
                throw new System.UnauthorizedAccessException("Error-Password doesn't match");
            }
            log.Debug("Password Authentication Succesfully DONE");
            // A null tenant becomes an empty string in the token.
            string tenantId = "";
            if (user.TenantId != null)
            {
                tenantId = user.TenantId;
            }
            // The token always carries the loopback address as UserIp, whatever the caller's real
            // address is.
            Token token = new Token { UserIp = "127.0.0.1", LoginId = email, UserName = user.UserName, TenantId = tenantId };
            user.AuthToken = TokenService.GenerateToken(token);
            log.Debug("Token generated");
        }
        public static User LDAPUserAuthenticationProcess(User user, string password, string email)
        {
            LdapConfig config = LdapConfigModel.GetInstance().GetLdapConfig(user.LdapConfig);
            if (config != null)
            {
                bool isCorrectUserLdap = false;
                // A blank protocol falls back to "ldap".
                if (config.ldapprotocol.IsNullOrWhiteSpace())
                {
                    config.ldapprotocol = "ldap";
                }
                // Binds as the service account using the decrypted stored password; a null
                // connection means that bind failed.
                LdapConnection serviceConnection = LDAPService.GetLDAPConnection(config.ldapprotocol, config.ldapserver, config.ldapport, config.ldapuser, EncryptProxy.Decrypt(config.ldappassword));
                if (serviceConnection == null)
                    throw new System.UnauthorizedAccessException("Could not authenticate the service provider against the LDAP");
                // Without a configured filter, the query is "(cn=name)". Otherwise the configured
                // filter is used as a prefix, and the appended "(cn=name))" closes its group, e.g.
                // "(&(objectClass=person)" becomes "(&(objectClass=person)(cn=user1))".
                string query = (string.IsNullOrEmpty(config.ldapfilter)) ? string.Format("(cn={0})", EscapeLdapFilterValue(user.UserName)) : string.Format(config.ldapfilter + "(cn={0}))", EscapeLdapFilterValue(user.UserName));
                LdapSearchResults searchResults = (LdapSearchResults)serviceConnection.Search(config.ldapbasedn, LdapConnection.ScopeSub, query, null, true);
                LdapConnection connUserChecker = null;
                String dnUser = "";
                // Each matching entry gets a chance; the loop stops at the first DN that binds
                // with the user's password.
                while (searchResults.HasMore())
                {
                    LdapEntry nextEntry = null;
                    try
                    {
                        nextEntry = searchResults.Next();
                    }
                    catch (LdapException e)
                    {
                        Console.WriteLine("Error: " + e.ToString());
                        // An entry that cannot be read is printed to the console and skipped, not
                        // treated as a failure.
                        continue;
                    }
                    nextEntry.GetAttributeSet();
                    dnUser = nextEntry.Dn;
                    connUserChecker = LDAPService.GetLDAPConnection(config.ldapprotocol, config.ldapserver, config.ldapport, dnUser, password);
                    if (null != connUserChecker)
                    {
                        isCorrectUserLdap = true;
                        connUserChecker.Disconnect();
                        break;
                    }
                }
                // The service connection is closed before the result is checked, on both the
                // success and the failure path.
                serviceConnection.Disconnect();
                // This throws when no entry matched or when no bind succeeded.
                if (!isCorrectUserLdap)
                    throw new System.UnauthorizedAccessException("Check your user against the ldap account " + user.UserName);
                log.Debug("LDAP Authentication Succesfully Done");
                string tenantId = "";
                if (user.TenantId != null)
                {
                    tenantId = user.TenantId;
                }
                log.Debug("Generating token");
                Token token = new Token { UserIp = "127.0.0.1", LoginId = email, UserName = user.UserName, TenantId = tenantId };

                user.AuthToken = TokenService.GenerateToken(token);
                log.Debug("Token generated");
            }
            else
            {
                log.Error("Configuration error: Please set correctly ldap configuration");
                // A missing LDAP configuration throws ArgumentException rather than
                // UnauthorizedAccessException.
                throw new ArgumentException("Configuration error: Please set correctly ldap configuration");
            }
            return user;
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash plus two hex digits,
        /// e.g. "a*(b)" becomes "a\2a\28b\29". A null input returns null.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
