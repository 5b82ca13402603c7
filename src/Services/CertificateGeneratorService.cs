using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using log4net;
using Microsoft.AspNetCore.Http;

namespace ValraNix.API.Services
{
    /// <summary>
    /// The server's TLS certificate (api/acoweb/...), kept as files in the folder named by the AppSettings key
    /// <c>CertSource</c>:
    /// <list type="bullet">
    /// <item><c>certificate.crt</c>: the certificate (PEM)</item>
    /// <item><c>certificate.key</c>: its private key (PEM, PKCS#8)</item>
    /// <item><c>caroot.crt</c>: the CA certificates uploaded as the chain (PEM)</item>
    /// <item><c>certificate.pfx</c>: PKCS#12 made from the three (certificate, key when it matches, and the CA
    /// certificates when the certificate is not self-signed), protected with the optional AppSettings key
    /// <c>CertPassword</c> (empty or missing: no password)</item>
    /// </list>
    /// Each operation leaves a short outcome in <see cref="MessageAfterRunCommand"/>; on failure it starts with "error".
    /// </summary>
    public class CertificateGeneratorService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string PfxFileName = "certificate.pfx";
        private const string CertificateFileName = "certificate.crt";
        private const string KeyFileName = "certificate.key";
        private const string CaRootFileName = "caroot.crt";

        private const int KeySize = 2048;
        private const int ValidityDays = 365;
        private const int MaxUploadBytes = 1024 * 1024;
        private const int MaxZipEntries = 100;

        private const string OidCommonName = "2.5.4.3";
        private const string OidCountry = "2.5.4.6";
        private const string OidLocality = "2.5.4.7";
        private const string OidState = "2.5.4.8";
        private const string OidOrganization = "2.5.4.10";
        private const string OidOrganizationUnit = "2.5.4.11";
        private const string OidEmail = "1.2.840.113549.1.9.1";
        private const string OidServerAuth = "1.3.6.1.5.5.7.3.1";

        private static readonly object fileLock = new object();
        private static string messageAfterRunCommand = string.Empty;

        /// <summary>Outcome of the last operation; starts with "error" when it failed. Never null.</summary>
        public static string MessageAfterRunCommand
        {
            get => messageAfterRunCommand;
            private set => messageAfterRunCommand = value ?? string.Empty;
        }

        /// <summary>
        /// Makes a new RSA key and a self-signed server certificate for it (SHA-256, valid one year) with the
        /// subject CN, C, ST, L, O, OU and e-mail given (empty parts are left out), and the common name, the
        /// alternative names (DNS names, wildcards or IP addresses) and the e-mail as subject alternative names.
        /// Writes certificate.crt, certificate.key and certificate.pfx into the CertSource folder.
        /// </summary>
        /// <exception cref="ArgumentException">a field cannot go into a certificate (empty common name, a country
        /// that is not two letters, an alternative name that is neither a host name nor an IP address)</exception>
        /// <exception cref="InvalidOperationException">the CertSource setting is missing</exception>
        public static void GenerateCertificateAndKey(string commonName, string country, string state, string city,
            string organization, string organizationUnit, string email, List<string> alternativeNames)
        {
            try
            {
                var folder = GetCertificateFolder();
                var subject = BuildSubject(commonName, country, state, city, organization, organizationUnit, email);
                var san = BuildSubjectAlternativeNames(commonName.Trim(), email, alternativeNames);

                using (var rsa = RSA.Create(KeySize))
                {
                    var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(
                        X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                        new OidCollection { new Oid(OidServerAuth) }, false));
                    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                    request.CertificateExtensions.Add(san);

                    var now = DateTimeOffset.UtcNow;
                    using (var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(ValidityDays)))
                    {
                        lock (fileLock)
                        {
                            WriteFileAtomic(Path.Combine(folder, CertificateFileName),
                                Encoding.ASCII.GetBytes(certificate.ExportCertificatePem() + "\n"), false);
                            WriteFileAtomic(Path.Combine(folder, KeyFileName),
                                Encoding.ASCII.GetBytes(rsa.ExportPkcs8PrivateKeyPem() + "\n"), true);
                            RebuildPfx(folder);
                        }
                        log.Info("Self-signed certificate generated: " + certificate.Subject + ", valid until " +
                                 certificate.NotAfter.ToString("u") + ", thumbprint " + certificate.Thumbprint);
                    }
                }

                MessageAfterRunCommand = "Certificate generated";
            }
            catch (Exception e)
            {
                MessageAfterRunCommand = "error: " + e.Message;
                log.Error("Can't generate the certificate for common name " + commonName + ": " + e);
                throw;
            }
        }

        /// <summary>
        /// The current certificate (certificate.pfx, else certificate.crt) described as a dictionary: Subject, Issuer,
        /// CommonName, Country, State, City, Organization, OrganizationUnit, Email, AlternativeNames, SerialNumber,
        /// Thumbprint, NotBefore, NotAfter, SelfSigned, HasPrivateKey, CACertificates (subjects). Null when there is none.
        /// </summary>
        public static Dictionary<string, object> ViewCurrentCert()
        {
            try
            {
                var folder = GetCertificateFolder();
                lock (fileLock)
                {
                    var pfxPath = Path.Combine(folder, PfxFileName);
                    var crtPath = Path.Combine(folder, CertificateFileName);
                    X509Certificate2Collection collection = null;
                    X509Certificate2 leaf = null;
                    if (File.Exists(pfxPath) && TryLoadPkcs12(File.ReadAllBytes(pfxPath), out collection))
                    {
                        leaf = collection.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey) ?? PickLeaf(collection);
                    }
                    else if (File.Exists(crtPath))
                    {
                        collection = LoadCertificates(File.ReadAllBytes(crtPath));
                        leaf = PickLeaf(collection);
                    }

                    if (leaf == null)
                    {
                        MessageAfterRunCommand = "No certificate";
                        return null;
                    }

                    var result = DescribeCertificate(leaf);
                    var caPath = Path.Combine(folder, CaRootFileName);
                    var caSubjects = new List<string>();
                    if (File.Exists(caPath))
                    {
                        foreach (var ca in LoadCertificates(File.ReadAllBytes(caPath)))
                            caSubjects.Add(ca.Subject);
                    }
                    result["CACertificates"] = caSubjects;
                    MessageAfterRunCommand = "Certificate read";
                    return result;
                }
            }
            catch (Exception e)
            {
                MessageAfterRunCommand = "error: " + e.Message;
                log.Error("Can't read the current certificate: " + e);
                return null;
            }
        }

        /// <summary>
        /// Takes a PKCS#12 file (.pfx; its password must be CertPassword, or none) as the server certificate: the
        /// certificate with a private key (else the first end-entity certificate) becomes certificate.crt, its key
        /// certificate.key (a key already stored is kept only if it matches), the other certificates of the file the CA
        /// chain (caroot.crt); certificate.pfx is made again.
        /// </summary>
        public static bool UploadCertificateFile(IFormFile file)
        {
            try
            {
                var folder = GetCertificateFolder();
                var bytes = ReadUpload(file);
                if (!TryLoadPkcs12(bytes, out var collection) || collection.Count == 0)
                    return Fail("error: the file is not a PKCS#12 certificate or its password is not the configured one");

                var leaf = collection.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey) ?? PickLeaf(collection);
                var others = collection.Cast<X509Certificate2>().Where(c => !ReferenceEquals(c, leaf)).ToList();

                lock (fileLock)
                {
                    var keyPath = Path.Combine(folder, KeyFileName);
                    string keyPem = null;
                    if (leaf.HasPrivateKey)
                    {
                        keyPem = ExportPrivateKeyPem(leaf);
                    }
                    else if (File.Exists(keyPath) && KeyMatches(leaf, File.ReadAllText(keyPath)))
                    {
                        keyPem = File.ReadAllText(keyPath);
                    }

                    WriteFileAtomic(Path.Combine(folder, CertificateFileName),
                        Encoding.ASCII.GetBytes(leaf.ExportCertificatePem() + "\n"), false);
                    if (keyPem != null)
                        WriteFileAtomic(keyPath, Encoding.ASCII.GetBytes(keyPem.TrimEnd() + "\n"), true);
                    else if (File.Exists(keyPath))
                        File.Delete(keyPath);
                    if (others.Count > 0)
                        WriteFileAtomic(Path.Combine(folder, CaRootFileName), Encoding.ASCII.GetBytes(ToPem(others)), false);
                    RebuildPfx(folder);
                }

                log.Info("Certificate uploaded: " + leaf.Subject + ", private key " + (leaf.HasPrivateKey ? "included" : "not included"));
                MessageAfterRunCommand = leaf.HasPrivateKey || File.Exists(Path.Combine(folder, KeyFileName))
                    ? "Certificate uploaded"
                    : "Certificate uploaded without its private key; upload the key";
                return true;
            }
            catch (Exception e)
            {
                log.Error("Can't upload certificate " + file?.FileName + ": " + e);
                return Fail("error: " + e.Message);
            }
        }

        /// <summary>
        /// Takes a private key (.key: PEM RSA or EC key, PKCS#1/SEC1 or PKCS#8, encrypted PKCS#8 with CertPassword;
        /// or DER PKCS#8) as certificate.key. When a certificate is present the key must match it, and
        /// certificate.pfx is made again with it.
        /// </summary>
        public static bool UploadKeyFile(IFormFile file)
        {
            try
            {
                var folder = GetCertificateFolder();
                var bytes = ReadUpload(file);
                string keyPem;
                using (var key = LoadPrivateKey(bytes))
                {
                    if (key == null)
                        return Fail("error: the file is not a private key this server can read");
                    keyPem = key.ExportPkcs8PrivateKeyPem();
                }

                lock (fileLock)
                {
                    var crtPath = Path.Combine(folder, CertificateFileName);
                    if (File.Exists(crtPath))
                    {
                        var leaf = PickLeaf(LoadCertificates(File.ReadAllBytes(crtPath)));
                        if (leaf != null && !KeyMatches(leaf, keyPem))
                            return Fail("error: the private key does not match the current certificate");
                    }

                    WriteFileAtomic(Path.Combine(folder, KeyFileName), Encoding.ASCII.GetBytes(keyPem + "\n"), true);
                    if (File.Exists(crtPath))
                        RebuildPfx(folder);
                }

                log.Info("Private key uploaded");
                MessageAfterRunCommand = "Private key uploaded";
                return true;
            }
            catch (Exception e)
            {
                log.Error("Can't upload private key " + file?.FileName + ": " + e);
                return Fail("error: " + e.Message);
            }
        }

        /// <summary>
        /// Takes a .zip of CA certificates (PEM or DER files, any names) as the chain: they become caroot.crt, and
        /// certificate.pfx is made again (the chain goes in when the certificate is not self-signed).
        /// </summary>
        public static bool UploadCARoot(IFormFile file)
        {
            try
            {
                var folder = GetCertificateFolder();
                var bytes = ReadUpload(file);
                var certificates = new List<X509Certificate2>();
                using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    if (zip.Entries.Count > MaxZipEntries)
                        return Fail("error: the zip file holds too many files");
                    foreach (var entry in zip.Entries)
                    {
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.Length == 0)
                            continue;
                        if (entry.Length > MaxUploadBytes)
                            return Fail("error: a file in the zip is too large");
                        byte[] data;
                        using (var stream = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            data = ms.ToArray();
                        }
                        foreach (var certificate in LoadCertificates(data))
                        {
                            if (certificates.All(c => c.Thumbprint != certificate.Thumbprint))
                                certificates.Add(certificate);
                        }
                    }
                }

                if (certificates.Count == 0)
                    return Fail("error: the zip file holds no certificate");

                lock (fileLock)
                {
                    WriteFileAtomic(Path.Combine(folder, CaRootFileName), Encoding.ASCII.GetBytes(ToPem(certificates)), false);
                    if (File.Exists(Path.Combine(folder, CertificateFileName)))
                        RebuildPfx(folder);
                }

                log.Info("CA root uploaded: " + string.Join("; ", certificates.Select(c => c.Subject)));
                MessageAfterRunCommand = "CA root uploaded";
                return true;
            }
            catch (InvalidDataException e)
            {
                log.Error("Can't upload CA root " + file?.FileName + ": " + e);
                return Fail("error: the file is not a zip file");
            }
            catch (Exception e)
            {
                log.Error("Can't upload CA root " + file?.FileName + ": " + e);
                return Fail("error: " + e.Message);
            }
        }

        private static bool Fail(string message)
        {
            MessageAfterRunCommand = message;
            log.Error(message);
            return false;
        }

        private static string GetCertificateFolder()
        {
            var folder = ConfigurationManager.AppSettings["CertSource"];
            if (string.IsNullOrWhiteSpace(folder))
                throw new InvalidOperationException("the CertSource setting is missing");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetPfxPassword()
        {
            var password = ConfigurationManager.AppSettings["CertPassword"];
            return string.IsNullOrEmpty(password) ? null : password;
        }

        private static byte[] ReadUpload(IFormFile file)
        {
            if (file == null || file.Length == 0)
                throw new ArgumentException("the file is empty");
            if (file.Length > MaxUploadBytes)
                throw new ArgumentException("the file is too large");
            using (var stream = file.OpenReadStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static X500DistinguishedName BuildSubject(string commonName, string country, string state, string city,
            string organization, string organizationUnit, string email)
        {
            if (string.IsNullOrWhiteSpace(commonName))
                throw new ArgumentException("the common name is empty");

            var builder = new X500DistinguishedNameBuilder();
            if (!string.IsNullOrWhiteSpace(country))
            {
                var c = country.Trim();
                if (c.Length != 2 || !c.All(char.IsLetter))
                    throw new ArgumentException("the country must be a two-letter code (ISO 3166), not '" + c + "'");
                builder.AddCountryOrRegion(c.ToUpperInvariant());
            }
            if (!string.IsNullOrWhiteSpace(state))
                builder.AddStateOrProvinceName(state.Trim());
            if (!string.IsNullOrWhiteSpace(city))
                builder.AddLocalityName(city.Trim());
            if (!string.IsNullOrWhiteSpace(organization))
                builder.AddOrganizationName(organization.Trim());
            if (!string.IsNullOrWhiteSpace(organizationUnit))
                builder.AddOrganizationalUnitName(organizationUnit.Trim());
            builder.AddCommonName(commonName.Trim());
            if (!string.IsNullOrWhiteSpace(email))
                builder.AddEmailAddress(email.Trim());
            return builder.Build();
        }

        private static X509Extension BuildSubjectAlternativeNames(string commonName, string email, List<string> alternativeNames)
        {
            var builder = new SubjectAlternativeNameBuilder();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // the common name goes in too when it is a host name or an address (clients match the SAN only)
            TryAddName(builder, added, commonName);
            foreach (var name in alternativeNames ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (!TryAddName(builder, added, name.Trim()) && !added.Contains(name.Trim()))
                    throw new ArgumentException("the alternative name '" + name.Trim() + "' is neither a host name nor an IP address");
            }
            if (!string.IsNullOrWhiteSpace(email))
                builder.AddEmailAddress(email.Trim());
            return builder.Build(false);
        }

        private static bool TryAddName(SubjectAlternativeNameBuilder builder, HashSet<string> added, string name)
        {
            if (added.Contains(name))
                return false;
            var host = name.StartsWith("*.", StringComparison.Ordinal) ? name.Substring(2) : name;
            switch (Uri.CheckHostName(host))
            {
                case UriHostNameType.IPv4:
                case UriHostNameType.IPv6:
                    if (host != name || !IPAddress.TryParse(name.Trim('[', ']'), out var address))
                        return false;
                    builder.AddIpAddress(address);
                    break;
                case UriHostNameType.Dns:
                    builder.AddDnsName(name);
                    break;
                default:
                    return false;
            }
            added.Add(name);
            return true;
        }

        private static Dictionary<string, object> DescribeCertificate(X509Certificate2 certificate)
        {
            var result = new Dictionary<string, object>
            {
                ["Subject"] = certificate.Subject,
                ["Issuer"] = certificate.Issuer,
                ["CommonName"] = null,
                ["Country"] = null,
                ["State"] = null,
                ["City"] = null,
                ["Organization"] = null,
                ["OrganizationUnit"] = null,
                ["Email"] = null
            };
            foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                if (rdn.HasMultipleElements)
                    continue;
                string key;
                switch (rdn.GetSingleElementType().Value)
                {
                    case OidCommonName: key = "CommonName"; break;
                    case OidCountry: key = "Country"; break;
                    case OidState: key = "State"; break;
                    case OidLocality: key = "City"; break;
                    case OidOrganization: key = "Organization"; break;
                    case OidOrganizationUnit: key = "OrganizationUnit"; break;
                    case OidEmail: key = "Email"; break;
                    default: continue;
                }
                result[key] = rdn.GetSingleElementValue();
            }

            var alternativeNames = new List<string>();
            foreach (var san in certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>())
            {
                alternativeNames.AddRange(san.EnumerateDnsNames());
                alternativeNames.AddRange(san.EnumerateIPAddresses().Select(a => a.ToString()));
            }
            result["AlternativeNames"] = alternativeNames;
            result["SerialNumber"] = certificate.SerialNumber;
            result["Thumbprint"] = certificate.Thumbprint;
            result["NotBefore"] = certificate.NotBefore.ToUniversalTime();
            result["NotAfter"] = certificate.NotAfter.ToUniversalTime();
            result["SelfSigned"] = IsSelfSigned(certificate);
            result["HasPrivateKey"] = certificate.HasPrivateKey;
            return result;
        }

        private static bool IsSelfSigned(X509Certificate2 certificate)
        {
            return certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);
        }

        // the end-entity certificate of a set: not a CA, and not the issuer of another certificate of the set
        private static X509Certificate2 PickLeaf(X509Certificate2Collection collection)
        {
            var all = collection.Cast<X509Certificate2>().ToList();
            return all.FirstOrDefault(c => !IsCa(c) && !all.Any(o => !ReferenceEquals(o, c) && o.Issuer == c.Subject))
                   ?? all.FirstOrDefault(c => !IsCa(c))
                   ?? all.FirstOrDefault();
        }

        private static bool IsCa(X509Certificate2 certificate)
        {
            var constraints = certificate.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
            return constraints != null && constraints.CertificateAuthority;
        }

        private static bool TryLoadPkcs12(byte[] bytes, out X509Certificate2Collection collection)
        {
            collection = null;
            var configured = GetPfxPassword();
            var passwords = configured != null ? new[] { configured } : new[] { null, string.Empty };
            foreach (var password in passwords)
            {
                try
                {
                    collection = X509CertificateLoader.LoadPkcs12Collection(bytes, password,
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
                    return true;
                }
                catch (CryptographicException)
                {
                }
            }
            return false;
        }

        // PEM (one or more CERTIFICATE blocks) or one DER certificate; an empty set when it is neither
        private static X509Certificate2Collection LoadCertificates(byte[] bytes)
        {
            var collection = new X509Certificate2Collection();
            var text = Encoding.ASCII.GetString(bytes);
            try
            {
                if (text.Contains("-----BEGIN CERTIFICATE-----"))
                    collection.ImportFromPem(text);
                else
                    collection.Add(X509CertificateLoader.LoadCertificate(bytes));
            }
            catch (CryptographicException e)
            {
                log.Debug("Not a certificate: " + e.Message);
            }
            return collection;
        }

        // RSA or ECDSA key from PEM (plain or encrypted with CertPassword) or DER PKCS#8; null when unreadable
        private static AsymmetricAlgorithm LoadPrivateKey(byte[] bytes)
        {
            var text = Encoding.ASCII.GetString(bytes);
            var isPem = text.Contains("-----BEGIN");
            var encrypted = text.Contains("-----BEGIN ENCRYPTED PRIVATE KEY-----");
            var password = GetPfxPassword() ?? string.Empty;
            var candidates = new Func<AsymmetricAlgorithm>[] { () => RSA.Create(), () => ECDsa.Create() };
            foreach (var create in candidates)
            {
                var key = create();
                try
                {
                    if (isPem && encrypted)
                        key.ImportFromEncryptedPem(text, password);
                    else if (isPem)
                        key.ImportFromPem(text);
                    else
                        key.ImportPkcs8PrivateKey(bytes, out _);
                    // a public key alone is not enough
                    key.ExportPkcs8PrivateKey();
                    return key;
                }
                catch (Exception e) when (e is CryptographicException || e is ArgumentException)
                {
                    key.Dispose();
                }
            }
            return null;
        }

        private static bool KeyMatches(X509Certificate2 certificate, string keyPem)
        {
            using (var key = LoadPrivateKey(Encoding.ASCII.GetBytes(keyPem)))
            {
                if (key == null)
                    return false;
                try
                {
                    using (WithKey(certificate, key))
                        return true;
                }
                catch (Exception e) when (e is CryptographicException || e is ArgumentException || e is InvalidOperationException)
                {
                    return false;
                }
            }
        }

        private static X509Certificate2 WithKey(X509Certificate2 certificate, AsymmetricAlgorithm key)
        {
            using (var plain = X509CertificateLoader.LoadCertificate(certificate.RawData))
            {
                switch (key)
                {
                    case RSA rsa: return plain.CopyWithPrivateKey(rsa);
                    case ECDsa ecdsa: return plain.CopyWithPrivateKey(ecdsa);
                    default: throw new ArgumentException("unsupported key type");
                }
            }
        }

        private static string ExportPrivateKeyPem(X509Certificate2 certificate)
        {
            using (var rsa = certificate.GetRSAPrivateKey())
            {
                if (rsa != null)
                    return rsa.ExportPkcs8PrivateKeyPem();
            }
            using (var ecdsa = certificate.GetECDsaPrivateKey())
            {
                if (ecdsa != null)
                    return ecdsa.ExportPkcs8PrivateKeyPem();
            }
            throw new ArgumentException("the private key type of the certificate is not supported");
        }

        private static string ToPem(IEnumerable<X509Certificate2> certificates)
        {
            var sb = new StringBuilder();
            foreach (var certificate in certificates)
                sb.Append(certificate.ExportCertificatePem()).Append('\n');
            return sb.ToString();
        }

        // certificate.pfx from certificate.crt, certificate.key (when it matches) and caroot.crt (when not self-signed)
        private static void RebuildPfx(string folder)
        {
            var leaf = PickLeaf(LoadCertificates(File.ReadAllBytes(Path.Combine(folder, CertificateFileName))));
            if (leaf == null)
                throw new InvalidOperationException("certificate.crt holds no certificate");

            var keyPath = Path.Combine(folder, KeyFileName);
            var collection = new X509Certificate2Collection();
            var withKey = leaf;
            if (File.Exists(keyPath))
            {
                using (var key = LoadPrivateKey(File.ReadAllBytes(keyPath)))
                {
                    try
                    {
                        if (key != null)
                            withKey = WithKey(leaf, key);
                    }
                    catch (Exception e) when (e is CryptographicException || e is ArgumentException || e is InvalidOperationException)
                    {
                        log.Warn("certificate.key does not match certificate.crt; certificate.pfx is made without a private key");
                    }
                }
            }
            collection.Add(withKey);

            var caPath = Path.Combine(folder, CaRootFileName);
            if (!IsSelfSigned(leaf) && File.Exists(caPath))
            {
                foreach (var ca in LoadCertificates(File.ReadAllBytes(caPath)))
                {
                    if (ca.Thumbprint != leaf.Thumbprint)
                        collection.Add(ca);
                }
            }

            var pfx = collection.Export(X509ContentType.Pfx, GetPfxPassword());
            WriteFileAtomic(Path.Combine(folder, PfxFileName), pfx, true);
        }

        private static void WriteFileAtomic(string path, byte[] data, bool secret)
        {
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            if (secret && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, path, true);
        }
    }
}
