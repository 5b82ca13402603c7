using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Novell.Directory.Ldap;
using valranix.Entities;
using ValraNix.API.Entities;

namespace ValraNix.API.Services
{
    /// <summary>
    /// LDAP work for directory sources (DirectorySource of type LDAP), LDAP login configurations (LdapConfig)
    /// and department filters, through the Novell LDAP API. Passwords arrive in clear: the callers decrypt them.
    ///
    /// FieldMapping of an LDAP directory source: items separated by ";;" (or by "," when there is no ";;"),
    /// each one a DirectoryEntryCSV field name followed by the LDAP attribute that fills it, with "=" or ":"
    /// between them or nothing, e.g.
    /// "firstname=givenName;;lastname=sn;;title=title;;mailid=mail;;department=departmentNumber;;homephone=homePhone;;mobile=mobile;;telephonenumber=telephoneNumber".
    /// Field names: firstname, lastname, title, mailid, department, homephone, mobile, telephonenumber (any case).
    /// A field named alone, or not named, reads the attribute of DefaultAttributes (the Active Directory names).
    /// </summary>
    public class LDAPService
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>appSettings key: folder where GetCertificateAndUpload stores the LDAPS server certificates it trusts.</summary>
        public const string CertificatesPathKey = "LdapCertificatesPath";

        /// <summary>Entries shown by the sample routes (getSampleData, getDataMappedFields).</summary>
        private const int SampleEntries = 10;

        /// <summary>Milliseconds to wait for an LDAP server.</summary>
        private const int TimeoutMs = 10000;

        private static readonly string[] HiddenAttributes = { "userPassword", "unicodePwd" };

        /// <summary>DirectoryEntryCSV field → LDAP attribute read when the FieldMapping does not name another.</summary>
        private static readonly Dictionary<string, string> DefaultAttributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "firstname", "givenName" },
            { "lastname", "sn" },
            { "title", "title" },
            { "mailid", "mail" },
            { "department", "department" },
            { "homephone", "homePhone" },
            { "mobile", "mobile" },
            { "telephonenumber", "telephoneNumber" }
        };

        private static readonly Regex AttributeName = new Regex(@"^([A-Za-z][A-Za-z0-9-]*|[0-9]+(\.[0-9]+)+)(;[A-Za-z0-9-]+)*$");

        /// <summary>
        /// Connects to protocol://server:port ("ldaps" = TLS, port defaults 389/636) and binds as user (anonymous when user
        /// is empty). Returns the bound connection, or null when the server cannot be reached or the bind fails.
        /// </summary>
        public static LdapConnection GetLDAPConnection(string protocol, string server, string port, string user, string pwd)
        {
            try
            {
                return Connect(protocol, server, port, user, pwd);
            }
            catch (Exception e)
            {
                // Only the log keeps the reason; the caller gets null.
                log.Error("LDAPService->GetLDAPConnection>> " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks a directory source: bind with Username/Password, base DN present, SearchFilter accepted.
        /// Throws an exception whose message says what failed.
        /// </summary>
        public static void IsValidConnection(DirectorySource ds)
        {
            string[] endpoint = Endpoint(ds);
            // Connect throws here instead of returning null, so the bind error message reaches the
            // caller.
            LdapConnection conn = Connect(endpoint[0], endpoint[1], endpoint[2], ds.Username, ds.Password);
            try
            {
                // The base DN is checked before the filter, so a wrong base DN is reported as such
                // and not as a filter error.
                CheckBaseDn(conn, endpoint[3]);
                string filter = NormalizeFilter(ds.SearchFilter);
                try
                {
                    // Only whether the server accepts the filter matters here. "1.1" and
                    // MaxResults 1 keep the answer to one entry without attributes, and no match
                    // is still a pass.
                    Drain(conn.Search(endpoint[3], LdapConnection.ScopeSub, filter, new[] { "1.1" }, false, new LdapSearchConstraints { MaxResults = 1 }), 1);
                }
                catch (LdapException e)
                {
                    // The error is rethrown with the normalized filter text, so the caller sees
                    // what was actually sent and not the raw SearchFilter.
                    throw new LdapException("The search filter " + filter + " is not accepted under " + endpoint[3] + ": " + e.Message, e.ResultCode, e);
                }
                log.Debug("LDAPService->IsValidConnection>> " + Describe(endpoint) + " is valid");
            }
            finally
            {
                conn.Disconnect();
            }
        }

        /// <summary>
        /// Checks an LDAP login configuration: bind as user, base DN present and, when a filter is given, the filter
        /// accepted (an open prefix such as "(&amp;(objectClass=user)" is completed as SecurityService does, with a cn test).
        /// True when all pass; false when the bind fails or the server refuses the base DN or the filter.
        /// </summary>
        public static bool IsValidConnection(string protocol, string server, string port, string basedn, string user, string pwd, string filter)
        {
            // GetLDAPConnection logs and returns null on any failure, so this overload reports a
            // failed bind as false and never throws it.
            LdapConnection conn = GetLDAPConnection(protocol, server, port, user, pwd);
            if (conn == null)
            {
                return false;
            }
            try
            {
                CheckBaseDn(conn, basedn);
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    string loginFilter = CompleteLoginFilter(filter);
                    int found = Drain(conn.Search(basedn, LdapConnection.ScopeSub, loginFilter, new[] { "1.1" }, false, new LdapSearchConstraints { MaxResults = 1 }), 1).Count;
                    // Finding nobody only warns: the configuration still counts as valid and true
                    // is returned.
                    if (found == 0)
                    {
                        log.Warn("LDAPService->IsValidConnection>> filter " + loginFilter + " finds nobody under " + basedn);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("LDAPService->IsValidConnection>> " + e.Message);
                return false;
            }
            finally
            {
                conn.Disconnect();
            }
        }

        /// <summary>
        /// Splits the ConnectionString "protocol://server[:port]/basedn" of a directory source into
        /// [0] protocol (ldap when absent), [1] server, [2] port ("" when absent), [3] Username, [4] Password,
        /// [5] base DN, [6] root (the trailing dc= part of the base DN, or the base DN when it has none).
        /// Null when there is no ConnectionString.
        /// </summary>
        public static string[] parseConnectionString(DirectorySource ds)
        {
            if (ds == null || string.IsNullOrWhiteSpace(ds.ConnectionString))
            {
                return null;
            }
            string rest = ds.ConnectionString.Trim();
            string protocol = "ldap";
            int scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                protocol = rest.Substring(0, scheme).Trim().ToLowerInvariant();
                rest = rest.Substring(scheme + 3);
            }
            string authority = rest;
            string basedn = "";
            int slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                authority = rest.Substring(0, slash);
                basedn = Uri.UnescapeDataString(rest.Substring(slash + 1).Split('?')[0]);
            }
            string server = authority;
            string port = "";
            // A bracketed host is an IPv6 address. The port is read only after "]:", because the
            // address itself contains colons.
            if (authority.StartsWith("["))
            {
                int close = authority.IndexOf(']');
                // Without a closing ']', the rest after '[' is taken as the server and no port is
                // read.
                server = close > 0 ? authority.Substring(1, close - 1) : authority.Trim('[');
                if (close > 0 && close + 1 < authority.Length && authority[close + 1] == ':')
                {
                    port = authority.Substring(close + 2);
                }
            }
            else
            {
                // The last colon separates the port, so "host:389" gives "host" and "389".
                int colon = authority.LastIndexOf(':');
                if (colon >= 0)
                {
                    server = authority.Substring(0, colon);
                    port = authority.Substring(colon + 1);
                }
            }
            return new[] { protocol, server, port, ds.Username, ds.Password, basedn, RootOf(basedn) };
        }

        /// <summary>
        /// Distinct values of one attribute over the entries of the source's SearchFilter, as departments (Id = Name = value).
        /// attr may be a FieldMapping field name ("Department" → the attribute mapped to department) or an LDAP attribute.
        /// </summary>
        public static List<Department> getValuesOfOneAttribute(DirectorySource ds, string attr)
        {
            string attribute = attr;
            Dictionary<string, string> mapping = ParseFieldMapping(ds.FieldMapping, false);
            // The mapping ignores case, so "Department" or "DEPARTMENT" picks the mapped
            // attribute. Any other value is used as an LDAP attribute as it stands.
            if (attr != null && mapping.ContainsKey(attr))
            {
                attribute = mapping[attr];
            }
            if (string.IsNullOrWhiteSpace(attribute))
            {
                throw new ArgumentException("No LDAP attribute given");
            }

            string[] endpoint = Endpoint(ds);
            LdapConnection conn = Connect(endpoint[0], endpoint[1], endpoint[2], ds.Username, ds.Password);
            var departments = new List<Department>();
            try
            {
                // Max 0 reads every entry the server returns, up to the server's own size limit.
                List<LdapEntry> entries = Drain(conn.Search(endpoint[3], LdapConnection.ScopeSub, NormalizeFilter(ds.SearchFilter), new[] { attribute }, false), 0);
                foreach (LdapEntry entry in entries)
                {
                    LdapAttribute values = entry.GetAttribute(attribute);
                    if (values == null)
                    {
                        continue;
                    }
                    foreach (string value in values.StringValueArray)
                    {
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }
                        var department = new Department(value.Trim(), value.Trim());
                        if (!departments.Contains(department))
                        {
                            departments.Add(department);
                        }
                    }
                }
            }
            finally
            {
                conn.Disconnect();
            }
            log.Debug("LDAPService->getValuesOfOneAttribute>> " + departments.Count + " values of " + attribute + " in " + Describe(endpoint));
            return departments;
        }

        /// <summary>
        /// Sample of the entries the source's SearchFilter finds under the base DN (at most SampleEntries), as a JSON array
        /// of objects: "dn" and every attribute (a string, or an array when it has several values); passwords left out.
        /// Throws when the connection or the search fails.
        /// </summary>
        public static StringBuilder getSampleData(DirectorySource ds)
        {
            string[] endpoint = Endpoint(ds);
            LdapConnection conn = Connect(endpoint[0], endpoint[1], endpoint[2], ds.Username, ds.Password);
            var result = new JArray();
            try
            {
                // A null attribute list asks for all user attributes of each entry.
                foreach (LdapEntry entry in Drain(conn.Search(endpoint[3], LdapConnection.ScopeSub, NormalizeFilter(ds.SearchFilter), null, false,
                    new LdapSearchConstraints { MaxResults = SampleEntries }), SampleEntries))
                {
                    var item = new JObject();
                    item["dn"] = entry.Dn;
                    foreach (LdapAttribute attribute in entry.GetAttributeSet())
                    {
                        // Password attributes are never written into the sample, whatever their
                        // case.
                        if (HiddenAttributes.Contains(attribute.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        item[attribute.Name] = attribute.StringValueArray.Length == 1
                            ? (JToken)new JValue(attribute.StringValueArray[0])
                            : new JArray(attribute.StringValueArray);
                    }
                    result.Add(item);
                }
            }
            finally
            {
                conn.Disconnect();
            }
            return new StringBuilder(result.ToString(Formatting.None));
        }

        /// <summary>
        /// Checks a FieldMapping and gives the LDAP attributes it reads, comma-separated: idAttribute first, then the
        /// attribute of each field. Throws ArgumentException naming an item that is neither a field nor field+attribute.
        /// </summary>
        public static string getFieldMapping(string fieldMapping, string idAttribute)
        {
            Dictionary<string, string> mapping = ParseFieldMapping(fieldMapping, true);
            var attributes = new List<string>();
            if (!string.IsNullOrWhiteSpace(idAttribute))
            {
                attributes.Add(idAttribute.Trim());
            }
            foreach (string attribute in mapping.Values)
            {
                if (!attributes.Contains(attribute, StringComparer.OrdinalIgnoreCase))
                {
                    attributes.Add(attribute);
                }
            }
            return string.Join(",", attributes);
        }

        /// <summary>
        /// Sample of the entries the source's SearchFilter finds (at most SampleEntries), each read through the FieldMapping
        /// into a DirectoryEntryCSV (first value of each mapped attribute); entries with none of them are skipped.
        /// </summary>
        public static List<DirectoryEntryCSV> getDataMappedFields(DirectorySource ds)
        {
            Dictionary<string, string> mapping = ParseFieldMapping(ds.FieldMapping, true);
            string[] endpoint = Endpoint(ds);
            LdapConnection conn = Connect(endpoint[0], endpoint[1], endpoint[2], ds.Username, ds.Password);
            var result = new List<DirectoryEntryCSV>();
            try
            {
                // Distinct keeps an attribute shared by two fields from being requested twice.
                string[] attributes = mapping.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (LdapEntry entry in Drain(conn.Search(endpoint[3], LdapConnection.ScopeSub, NormalizeFilter(ds.SearchFilter), attributes, false,
                    new LdapSearchConstraints { MaxResults = SampleEntries }), SampleEntries))
                {
                    var row = new DirectoryEntryCSV
                    {
                        firstname = FirstValue(entry, mapping["firstname"]),
                        lastname = FirstValue(entry, mapping["lastname"]),
                        title = FirstValue(entry, mapping["title"]),
                        mailid = FirstValue(entry, mapping["mailid"]),
                        department = FirstValue(entry, mapping["department"]),
                        homephone = FirstValue(entry, mapping["homephone"]),
                        mobile = FirstValue(entry, mapping["mobile"]),
                        telephonenumber = FirstValue(entry, mapping["telephonenumber"])
                    };
                    // A row is kept when at least one mapped attribute has a value.
                    if (row.firstname != null || row.lastname != null || row.title != null || row.mailid != null || row.department != null
                        || row.homephone != null || row.mobile != null || row.telephonenumber != null)
                    {
                        result.Add(row);
                    }
                }
            }
            finally
            {
                conn.Disconnect();
            }
            return result;
        }

        /// <summary>
        /// Fetches the TLS certificate that server:port (LDAPS) presents and stores it, PEM, as "{name}_{server}_{port}.pem"
        /// in the folder of the appSettings key LdapCertificatesPath (default: "ldapcerts" beside the program).
        /// LDAPS connections then accept a server presenting a stored certificate. Failures are logged.
        /// </summary>
        public static void GetCertificateAndUpload(string server, string port, string name)
        {
            try
            {
                // With no port given, 636 is used: certificates are fetched only from LDAPS.
                int portNumber = PortOf(port, true);
                X509Certificate2 certificate = FetchCertificate(server, portNumber);
                string folder = CertificatesFolder();
                Directory.CreateDirectory(folder);
                // The same name, server and port give the same file, so fetching again replaces
                // the stored certificate. For example, name "corp", server "dc1.example.com" and
                // port "" give "corp_dc1.example.com_636.pem".
                string file = Path.Combine(folder, SafeFileName(name + "_" + server + "_" + portNumber) + ".pem");
                File.WriteAllText(file, certificate.ExportCertificatePem());
                log.Info("LDAPService->GetCertificateAndUpload>> certificate of " + server + ":" + portNumber + " (" + certificate.Subject
                    + ", SHA1 " + certificate.Thumbprint + ") stored in " + file);
            }
            catch (Exception e)
            {
                // The failure is logged and never thrown, so the caller gets no sign that nothing
                // was stored.
                log.Error("LDAPService->GetCertificateAndUpload>> could not get the certificate of " + server + ":" + port + ": " + e.Message);
            }
        }

        // ---- helpers ----

        private static LdapConnection Connect(string protocol, string server, string port, string user, string pwd)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new ArgumentException("The LDAP server is not set");
            }
            bool ssl = IsLdaps(protocol);
            int portNumber = PortOf(port, ssl);
            string where = (ssl ? "ldaps" : "ldap") + "://" + server.Trim() + ":" + portNumber;
            if (!string.IsNullOrEmpty(user) && string.IsNullOrEmpty(pwd))
            {
                // A DN with an empty password is an unauthenticated bind, which some servers accept: never take it as a login.
                throw new ArgumentException("No password given for " + user + " on " + where);
            }
            var conn = new LdapConnection();
            conn.SecureSocketLayer = ssl;
            conn.ConnectionTimeout = TimeoutMs;
            if (ssl)
            {
                // The delegate is added only for LDAPS, since plain LDAP has no certificate.
                conn.UserDefinedServerCertValidationDelegate += ValidateServerCertificate;
            }
            try
            {
                conn.Connect(server.Trim(), portNumber);
                // An empty user binds anonymously with a null DN. A password without a user is
                // passed as it is.
                conn.Bind(string.IsNullOrEmpty(user) ? null : user, pwd);
            }
            catch (LdapException e)
            {
                // The connection is closed before rethrowing, so a failed bind leaves no open
                // socket behind.
                conn.Disconnect();
                throw new LdapException("Cannot bind to " + where + (string.IsNullOrEmpty(user) ? " anonymously" : " as " + user) + ": " + e.Message, e.ResultCode, e);
            }
            return conn;
        }

        private static void CheckBaseDn(LdapConnection conn, string basedn)
        {
            List<LdapEntry> found;
            try
            {
                // "1.1" asks the server for no attributes, and base scope with (objectClass=*)
                // reads only the base entry itself. One result proves the DN exists and is
                // readable with this bind.
                found = Drain(conn.Search(basedn ?? "", LdapConnection.ScopeBase, "(objectClass=*)", new[] { "1.1" }, false), 1);
            }
            catch (LdapException e)
            {
                throw new LdapException("The base DN " + basedn + " cannot be read: " + e.Message, e.ResultCode, e);
            }
            if (found.Count == 0)
            {
                throw new LdapException("The base DN " + basedn + " was not found", 32, null);
            }
        }

        /// <summary>Reads the results; a size limit ends the list quietly (logged), search references are skipped. max 0 = all.</summary>
        private static List<LdapEntry> Drain(LdapSearchResults results, int max)
        {
            var entries = new List<LdapEntry>();
            // The cap is checked before each Next, so no more than max entries are ever read, even
            // when the server has more. When max is 0 or less, everything is read.
            while (results.HasMore() && (max <= 0 || entries.Count < max))
            {
                try
                {
                    entries.Add(results.Next());
                }
                catch (LdapException e) when (e.ResultCode == LdapException.SizeLimitExceeded)
                {
                    // With a cap, the caller asked for a limited sample, so a limit ending the
                    // list is expected and goes unlogged. Only an unbounded read logs a short
                    // result.
                    if (max <= 0)
                    {
                        log.Warn("LDAPService>> the server's size limit stopped the search after " + entries.Count + " entries");
                    }
                    break;
                }
                catch (LdapException e) when (e.ResultCode == LdapException.Referral)
                {
                    // a search reference (referral) to another server is skipped; the entries go on
                }
            }
            return entries;
        }

        /// <summary>[0] protocol, [1] server, [2] port, [3] base DN of a directory source (ldap* fields, else its ConnectionString).</summary>
        private static string[] Endpoint(DirectorySource ds)
        {
            if (ds == null)
            {
                throw new ArgumentException("No directory source given");
            }
            string protocol = ds.ldapprotocol;
            string server = ds.ldapserver;
            string port = ds.ldapport;
            string basedn = ds.ldapbasedn;
            // The ldap* fields win. The ConnectionString is read only when ldapserver is blank,
            // and then its protocol, port and base DN replace the field values.
            if (string.IsNullOrWhiteSpace(server))
            {
                string[] data = parseConnectionString(ds);
                if (data != null)
                {
                    protocol = data[0];
                    server = data[1];
                    port = data[2];
                    basedn = data[5];
                }
            }
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new ArgumentException("The LDAP server of the directory source " + ds.Name + " is not set");
            }
            return new[] { string.IsNullOrWhiteSpace(protocol) ? "ldap" : protocol.Trim(), server.Trim(), port, basedn ?? "" };
        }

        private static string Describe(string[] endpoint)
        {
            return endpoint[0] + "://" + endpoint[1] + (string.IsNullOrWhiteSpace(endpoint[2]) ? "" : ":" + endpoint[2]) + "/" + endpoint[3];
        }

        private static bool IsLdaps(string protocol)
        {
            return protocol != null && protocol.Trim().Equals("ldaps", StringComparison.OrdinalIgnoreCase);
        }

        private static int PortOf(string port, bool ssl)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                // 389 for LDAP and 636 for LDAPS when no port is given. Any other value must be a
                // whole number from 1 to 65535.
                return ssl ? 636 : 389;
            }
            int number;
            if (!int.TryParse(port.Trim(), out number) || number < 1 || number > 65535)
            {
                throw new ArgumentException("The LDAP port " + port + " is not a port number");
            }
            return number;
        }

        /// <summary>Filter of a directory source: empty → every entry; without parentheses → wrapped; open ones closed.</summary>
        private static string NormalizeFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return "(objectClass=*)";
            }
            string f = filter.Trim();
            if (!f.StartsWith("("))
            {
                f = "(" + f + ")";
            }
            // Unclosed counts '(' minus ')'. For example, "(&(objectClass=user)" gives 1 and
            // becomes "(&(objectClass=user))". A negative count is left as it is, and the server
            // decides.
            int open = Unclosed(f);
            return open > 0 ? f + new string(')', open) : f;
        }

        /// <summary>A login filter is an open prefix that SecurityService ends with "(cn=...))": test it the same way.</summary>
        private static string CompleteLoginFilter(string filter)
        {
            string f = filter.Trim();
            int open = Unclosed(f);
            // An open prefix is completed the way a login would complete it:
            // "(&(objectClass=user)" becomes "(&(objectClass=user)(cn=*))". A balanced filter only
            // gets the NormalizeFilter treatment.
            return open > 0 ? f + "(cn=*)" + new string(')', open) : NormalizeFilter(f);
        }

        private static int Unclosed(string filter)
        {
            int depth = 0;
            for (int i = 0; i < filter.Length; i++)
            {
                // A backslash escapes the next character, so an escaped parenthesis such as "\28"
                // or "\(" is not counted.
                if (filter[i] == '\\')
                {
                    i++;
                }
                else if (filter[i] == '(')
                {
                    depth++;
                }
                else if (filter[i] == ')')
                {
                    depth--;
                }
            }
            return depth;
        }

        private static string RootOf(string basedn)
        {
            if (string.IsNullOrWhiteSpace(basedn))
            {
                return "";
            }
            string[] parts = basedn.Split(',').Select(p => p.Trim()).ToArray();
            int first = parts.Length;
            // Trailing dc= parts are collected from the end. "ou=x,o=y" has none, so the whole
            // base DN is returned.
            while (first > 0 && parts[first - 1].StartsWith("dc=", StringComparison.OrdinalIgnoreCase))
            {
                first--;
            }
            return first == parts.Length ? basedn.Trim() : string.Join(",", parts.Skip(first));
        }

        /// <summary>Field name → LDAP attribute for all eight fields (see the class summary). strict: a bad item throws, else it is skipped.</summary>
        private static Dictionary<string, string> ParseFieldMapping(string fieldMapping, bool strict)
        {
            // The mapping starts as a copy of the defaults, so all eight fields are always
            // present. getDataMappedFields indexes each of them without a check.
            var mapping = new Dictionary<string, string>(DefaultAttributes, StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(fieldMapping))
            {
                return mapping;
            }
            // Empty items from a comma split are passed through here and skipped below.
            string[] items = fieldMapping.Contains(";;")
                ? fieldMapping.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries)
                : fieldMapping.Split(',');
            // Longer names are tried first, so an item starting with a name that begins like a
            // shorter field still matches the longer field.
            string[] fields = DefaultAttributes.Keys.OrderByDescending(k => k.Length).ToArray();
            foreach (string raw in items)
            {
                string item = raw.Trim();
                if (item.Length == 0)
                {
                    continue;
                }
                string field = fields.FirstOrDefault(f => item.StartsWith(f, StringComparison.OrdinalIgnoreCase));
                // Separators are stripped after the field name, so "mailid=mail", "mailid: mail",
                // "mailid mail" and "mailidmail" all give "mail".
                string attribute = field == null ? null : item.Substring(field.Length).TrimStart(' ', '=', ':').Trim();
                if (field != null && attribute.Length == 0)
                {
                    attribute = DefaultAttributes[field];
                }
                if (field == null || !AttributeName.IsMatch(attribute))
                {
                    string message = "FieldMapping item '" + item + "' is not a field (" + string.Join(", ", DefaultAttributes.Keys)
                        + ") followed by an LDAP attribute, e.g. department=departmentNumber";
                    if (strict)
                    {
                        throw new ArgumentException(message);
                    }
                    // In lenient mode a bad item is logged and its field keeps the earlier or
                    // default attribute.
                    log.Warn("LDAPService>> " + message);
                    continue;
                }
                mapping[field] = attribute;
            }
            return mapping;
        }

        private static string FirstValue(LdapEntry entry, string attribute)
        {
            LdapAttribute values = entry.GetAttribute(attribute);
            return values == null ? null : values.StringValue;
        }

        private static string CertificatesFolder()
        {
            string folder = ConfigurationManager.AppSettings[CertificatesPathKey];
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(AppContext.BaseDirectory, "ldapcerts");
                log.Warn("LDAPService>> appSettings " + CertificatesPathKey + " is not set; using " + folder);
            }
            return folder;
        }

        private static string SafeFileName(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? "ldap")
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            return sb.ToString();
        }

        private static X509Certificate2 FetchCertificate(string server, int port)
        {
            X509Certificate2 presented = null;
            using (var tcp = new TcpClient())
            {
                // ConnectAsync is bounded by TimeoutMs, because a blocking connect to an
                // unreachable host could hang much longer.
                if (!tcp.ConnectAsync(server.Trim(), port).Wait(TimeoutMs))
                {
                    throw new TimeoutException("No answer within " + TimeoutMs + " ms");
                }
                // The certificate is fetched precisely because it may not be trusted yet: take whatever the server presents.
                using (var ssl = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
                {
                    if (certificate != null)
                    {
                        // The certificate is kept as its own X509Certificate2 so it can be
                        // exported after the stream is closed. Returning true lets the handshake
                        // finish even when the certificate is not trusted.
                        presented = new X509Certificate2(certificate);
                    }
                    return true;
                }))
                {
                    ssl.ReadTimeout = TimeoutMs;
                    ssl.WriteTimeout = TimeoutMs;
                    // The server name is passed as the TLS target host, so a server with several
                    // certificates presents the one for that name.
                    ssl.AuthenticateAsClient(server.Trim());
                }
            }
            if (presented == null)
            {
                throw new InvalidOperationException("The server presented no certificate");
            }
            return presented;
        }

        /// <summary>LDAPS: a certificate the system trusts, or one stored by GetCertificateAndUpload.</summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // A certificate the system already trusts is accepted without reading the folder.
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            if (certificate == null)
            {
                return false;
            }
            byte[] presented = certificate.GetRawCertData();
            string folder = CertificatesFolder();
            // The folder is read again on every LDAPS handshake, so a newly stored certificate
            // takes effect without a restart.
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.pem"))
                {
                    try
                    {
                        X509Certificate2 stored = X509Certificate2.CreateFromPem(File.ReadAllText(file));
                        // The presented certificate is compared byte for byte with each stored
                        // one. An exact match is accepted whatever the chain or host name errors
                        // were.
                        if (stored.RawData.SequenceEqual(presented))
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        // An unreadable file is skipped, so one bad file does not block the
                        // others.
                        log.Warn("LDAPService>> cannot read the stored certificate " + file + ": " + e.Message);
                    }
                }
            }
            log.Error("LDAPService>> LDAPS certificate " + certificate.Subject + " refused (" + errors + "); it is not among the certificates stored in " + folder);
            return false;
        }
    }
}
