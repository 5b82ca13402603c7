// Stands in for the Novell.Directory.Ldap.NETStandard library (not served here): the members the ValraNix
// code calls, handing on to System.DirectoryServices.Protocols.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        /// <summary>Result code of a search that stopped at its size limit (the entries before it are returned).</summary>
        public const int SizeLimitExceeded = 4;

        /// <summary>Result code of a search reference (LdapReferralException in the library); System.DirectoryServices.Protocols gives none.</summary>
        public const int Referral = 10;

        /// <summary>Result code when the server cannot be reached or the TLS handshake fails.</summary>
        public const int ConnectError = 91;

        public LdapException(string message, Exception inner) : this(message, ResultCodeOf(inner), inner) { }

        public LdapException(string message, int resultCode, Exception inner) : base(message, inner)
        {
            ResultCode = resultCode;
        }

        /// <summary>The LDAP result code (49 invalid credentials, 32 no such object, 87 filter error, ...).</summary>
        public int ResultCode { get; }

        private static int ResultCodeOf(Exception e)
        {
            if (e is Protocols.DirectoryOperationException op && op.Response != null)
            {
                return (int)op.Response.ResultCode;
            }
            if (e is Protocols.LdapException ldap)
            {
                return ldap.ErrorCode;
            }
            return 0;
        }
    }

    public class LdapAttribute
    {
        public LdapAttribute(string name, string[] values)
        {
            Name = name;
            StringValueArray = values;
        }

        public string Name { get; }
        public string[] StringValueArray { get; }
        public string StringValue => StringValueArray.Length > 0 ? StringValueArray[0] : null;
    }

    public class LdapAttributeSet : List<LdapAttribute>
    {
    }

    public class LdapEntry
    {
        private readonly LdapAttributeSet attributes = new LdapAttributeSet();

        public LdapEntry(Protocols.SearchResultEntry entry)
        {
            Dn = entry.DistinguishedName;
            foreach (Protocols.DirectoryAttribute attribute in entry.Attributes.Values)
            {
                attributes.Add(new LdapAttribute(attribute.Name, (string[])attribute.GetValues(typeof(string))));
            }
        }

        public string Dn { get; }

        public LdapAttributeSet GetAttributeSet()
        {
            return attributes;
        }

        public LdapAttribute GetAttribute(string name)
        {
            return attributes.Find(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Limits of one search; MaxResults 0 means no limit from the client.</summary>
    public class LdapSearchConstraints
    {
        public int MaxResults { get; set; }
    }

    public class LdapSearchResults
    {
        private readonly Queue<LdapEntry> entries = new Queue<LdapEntry>();
        private LdapException pending;

        /// <param name="pending">thrown by Next() after the entries, as the library does when a size limit stopped the search</param>
        public LdapSearchResults(Protocols.SearchResultEntryCollection found, LdapException pending)
        {
            if (found != null)
            {
                foreach (Protocols.SearchResultEntry entry in found)
                {
                    entries.Enqueue(new LdapEntry(entry));
                }
            }
            this.pending = pending;
        }

        public bool HasMore()
        {
            return entries.Count > 0 || pending != null;
        }

        public LdapEntry Next()
        {
            if (entries.Count > 0)
            {
                return entries.Dequeue();
            }
            LdapException e = pending;
            pending = null;
            throw e ?? new LdapException("No more search results", null);
        }
    }

    public class LdapConnection : IDisposable
    {
        public const int ScopeBase = 0;
        public const int ScopeOne = 1;
        public const int ScopeSub = 2;

        private Protocols.LdapConnection connection;
        private string host;
        private int port;

        public bool SecureSocketLayer { get; set; }

        /// <summary>Milliseconds to wait for the server (connect and each request); 0 keeps the library default.</summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>
        /// Asked about the server certificate when SecureSocketLayer is set. Without handlers the system's CA list decides.
        /// With handlers, the certificate they approve is the one trusted for this connection (libldap still checks the host name).
        /// </summary>
        public event RemoteCertificateValidationCallback UserDefinedServerCertValidationDelegate;

        /// <summary>
        /// This is true only after a successful Bind in this stub. In the library it becomes true
        /// once Connect has reached the server.
        /// </summary>
        public bool Connected => connection != null;

        /// <summary>
        /// Connect only keeps the host and port here, and the server is first contacted in Bind.
        /// The library's Connect opens the connection itself, so errors that the library raises in
        /// Connect are raised in Bind with this stub.
        /// </summary>
        public void Connect(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public void Bind(string dn, string password)
        {
            var identifier = new Protocols.LdapDirectoryIdentifier(host, port);
            Protocols.LdapConnection bound = string.IsNullOrEmpty(dn)
                ? new Protocols.LdapConnection(identifier, null, Protocols.AuthType.Anonymous)
                : new Protocols.LdapConnection(identifier, new NetworkCredential(dn, password), Protocols.AuthType.Basic);
            bound.SessionOptions.ProtocolVersion = 3;
            bound.SessionOptions.SecureSocketLayer = SecureSocketLayer;
            if (ConnectionTimeout > 0)
            {
                bound.Timeout = TimeSpan.FromMilliseconds(ConnectionTimeout);
            }
            try
            {
                if (SecureSocketLayer && UserDefinedServerCertValidationDelegate != null)
                {
                    TrustApprovedServerCertificate(bound);
                }
                bound.Bind();
            }
            catch (LdapException)
            {
                bound.Dispose();
                throw;
            }
            catch (Exception e)
            {
                bound.Dispose();
                throw new LdapException(e.Message, e);
            }
            connection = bound;
        }

        public LdapSearchResults Search(string searchBase, int scope, string filter, string[] attrs, bool typesOnly)
        {
            return Search(searchBase, scope, filter, attrs, typesOnly, null);
        }

        /// <summary>
        /// The whole search runs inside this call, so errors such as an unknown search base are
        /// thrown here. In the library, Search returns at once and such errors come from Next().
        /// Only a size-limit stop is passed on to Next() here.
        /// </summary>
        public LdapSearchResults Search(string searchBase, int scope, string filter, string[] attrs, bool typesOnly, LdapSearchConstraints cons)
        {
            var request = new Protocols.SearchRequest(searchBase, string.IsNullOrEmpty(filter) ? "(objectClass=*)" : filter,
                (Protocols.SearchScope)scope, attrs);
            request.TypesOnly = typesOnly;
            if (cons != null && cons.MaxResults > 0)
            {
                request.SizeLimit = cons.MaxResults;
            }
            try
            {
                var response = (Protocols.SearchResponse)connection.SendRequest(request);
                return new LdapSearchResults(response.Entries, null);
            }
            catch (Protocols.DirectoryOperationException e) when (e.Response is Protocols.SearchResponse partial
                && partial.ResultCode == Protocols.ResultCode.SizeLimitExceeded)
            {
                return new LdapSearchResults(partial.Entries, new LdapException("Size Limit Exceeded", LdapException.SizeLimitExceeded, e));
            }
            catch (Exception e)
            {
                throw new LdapException(e.Message, e);
            }
        }

        public void Disconnect()
        {
            connection?.Dispose();
            connection = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        // libldap (under System.DirectoryServices.Protocols on Linux) takes no certificate callback, so the handshake is
        // done once here with SslStream, the handlers judge the certificate, and an approved one becomes the only CA that
        // libldap trusts for this connection. On Windows the handlers are handed on as the VerifyServerCertificate callback.
        private void TrustApprovedServerCertificate(Protocols.LdapConnection bound)
        {
            if (OperatingSystem.IsWindows())
            {
                bound.SessionOptions.VerifyServerCertificate = (c, certificate) =>
                {
                    var presentedCertificate = new X509Certificate2(certificate);
                    using (var chain = new X509Chain())
                    {
                        SslPolicyErrors errors = chain.Build(presentedCertificate) ? SslPolicyErrors.None : SslPolicyErrors.RemoteCertificateChainErrors;
                        return Approve(presentedCertificate, chain, errors);
                    }
                };
                return;
            }

            X509Certificate2 presented = null;
            bool approved = false;
            int timeout = ConnectionTimeout > 0 ? ConnectionTimeout : 30000;
            try
            {
                using (var tcp = new TcpClient())
                {
                    if (!tcp.ConnectAsync(host, port).Wait(timeout))
                    {
                        throw new TimeoutException("No answer from " + host + ":" + port + " within " + timeout + " ms");
                    }
                    using (var ssl = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
                    {
                        if (certificate == null)
                        {
                            return false;
                        }
                        presented = new X509Certificate2(certificate);
                        approved = Approve(presented, chain, errors);
                        return approved;
                    }))
                    {
                        ssl.ReadTimeout = timeout;
                        ssl.WriteTimeout = timeout;
                        ssl.AuthenticateAsClient(host);
                    }
                }
            }
            catch (Exception e)
            {
                if (!approved)
                {
                    throw new LdapException("The server certificate of " + host + ":" + port + " was not accepted: " + e.Message,
                        LdapException.ConnectError, e);
                }
            }
            if (!approved || presented == null)
            {
                throw new LdapException("The server certificate of " + host + ":" + port + " was not accepted", LdapException.ConnectError, null);
            }

            string folder = Path.Combine(Path.GetTempPath(), "novell-ldap-stub-trust", presented.Thumbprint);
            System.IO.Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "server.pem");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, presented.ExportCertificatePem());
            }
            bound.SessionOptions.TrustedCertificatesDirectory = folder;
            bound.SessionOptions.StartNewTlsSessionContext();
        }

        private bool Approve(X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            foreach (RemoteCertificateValidationCallback handler in UserDefinedServerCertValidationDelegate.GetInvocationList())
            {
                if (!handler(this, certificate, chain, errors))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
