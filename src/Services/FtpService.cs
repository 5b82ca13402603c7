using log4net;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using ValraNix.API.Entities;
using valranix.Services.security;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Backup locations: FTP through the framework's FtpWebRequest, SFTP (FTP.IsSecure) through SSH.NET.
    /// The members taking a <c>plainPassword</c> flag accept the FTP entity with its password as typed
    /// (true, as the FTP settings page sends it) or as stored, encrypted with EncryptProxy (false).
    /// </summary>
    public class FtpService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Answer of fileExistsSftp when the path is there.</summary>
        public const string FILE_EXISTS = "file exist";

        private const int TIMEOUT_MS = 30000;
        private const int DEFAULT_SFTP_PORT = 22;

        #region FTP

        /// <summary>
        /// Whether the FTP server at <paramref name="url"/> ("ftp://host", "ftp://host:port" or "host") accepts
        /// the login. <paramref name="port"/> is used when the address names none (0: the FTP default).
        /// </summary>
        public static bool isValidConnection(string url, int port, string user, string password)
        {
            Uri uri;
            try
            {
                uri = BuildFtpUri(url, port, null, null);
            }
            catch (Exception e)
            {
                log.Error("Bad FTP address " + url + ": " + e.Message);
                return false;
            }

            try
            {
                FtpWebRequest request = CreateFtpRequest(uri, user, password, WebRequestMethods.Ftp.PrintWorkingDirectory);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    log.Debug("FTP login to " + uri.Authority + " accepted: " + response.StatusDescription?.Trim());
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error("FTP login to " + uri.Authority + " failed: " + Describe(e));
                return false;
            }
        }

        /// <summary>
        /// Whether the file or folder named by the full address <paramref name="url"/>
        /// ("ftp://host[:port]/path") is on the FTP server.
        /// </summary>
        public static bool fileExists(string url, string user, string password)
        {
            Uri uri;
            try
            {
                uri = BuildFtpUri(url, 0, null, null);
            }
            catch (Exception e)
            {
                log.Error("Bad FTP address " + url + ": " + e.Message);
                return false;
            }

            // A file answers MDTM (SIZE is refused by some servers in ASCII mode); a folder can be entered and listed.
            try
            {
                FtpWebRequest request = CreateFtpRequest(uri, user, password, WebRequestMethods.Ftp.GetDateTimestamp);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    log.Debug("FTP file " + uri + " found");
                    return true;
                }
            }
            catch (WebException e) when (IsFtpNotFound(e))
            {
                // not a file: try it as a folder
            }
            catch (Exception e)
            {
                log.Error("FTP check of " + uri + " failed: " + Describe(e));
                return false;
            }

            try
            {
                Uri folder = uri.AbsolutePath.EndsWith("/") ? uri : new Uri(uri + "/");
                FtpWebRequest request = CreateFtpRequest(folder, user, password, WebRequestMethods.Ftp.ListDirectory);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    reader.ReadToEnd();
                    log.Debug("FTP folder " + folder + " found");
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error("FTP path " + uri + " not found: " + Describe(e));
                return false;
            }
        }

        #endregion

        #region SFTP

        /// <summary>Whether the SFTP server of <paramref name="ftp"/> accepts the host key check and the login.</summary>
        public static bool isValidSftp(FTP ftp, bool plainPassword)
        {
            try
            {
                using (SftpClient client = ConnectSftp(ftp, plainPassword))
                {
                    log.Debug("SFTP login to " + client.ConnectionInfo.Host + ":" + client.ConnectionInfo.Port + " accepted");
                    client.Disconnect();
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error("SFTP login to " + ftp?.HostName + ":" + ftp?.Port + " failed: " + Describe(e));
                return false;
            }
        }

        /// <summary>
        /// Whether <paramref name="path"/> (a folder; with <paramref name="fileName"/>, that file inside it) is
        /// on the SFTP server of <paramref name="ftp"/>. An empty path is the login folder.
        /// </summary>
        /// <returns>"file exist" when it is there, otherwise a message saying what failed</returns>
        public static string fileExistsSftp(string path, string fileName, FTP ftp, bool plainPassword)
        {
            string target = CombineRemote(path, fileName);
            try
            {
                using (SftpClient client = ConnectSftp(ftp, plainPassword))
                {
                    bool exists = target.Length == 0 || client.Exists(target);
                    client.Disconnect();
                    if (exists)
                    {
                        return FILE_EXISTS;
                    }
                    log.Error("SFTP path " + target + " not found on " + ftp.HostName);
                    return "Path " + target + " not found on the SFTP server";
                }
            }
            catch (Exception e)
            {
                log.Error("SFTP check of " + target + " on " + ftp?.HostName + " failed: " + Describe(e));
                return "Unable to check path " + target + " on the SFTP server: " + e.Message;
            }
        }

        #endregion

        #region Upload

        /// <summary>
        /// Puts the local file <paramref name="localFile"/> as <paramref name="remoteFileName"/> into the folder
        /// <c>ftp.Path</c> of the location <paramref name="ftp"/> (FTP, or SFTP when IsSecure).
        /// </summary>
        /// <returns>true when the whole file was sent</returns>
        public static bool uploadFile(FTP ftp, string localFile, string remoteFileName, bool plainPassword)
        {
            if (ftp == null)
            {
                log.Error("No FTP location given for " + remoteFileName);
                return false;
            }
            return ftp.IsSecure
                ? UploadSftp(ftp, localFile, remoteFileName, plainPassword)
                : UploadFtp(ftp, localFile, remoteFileName, plainPassword);
        }

        private static bool UploadFtp(FTP ftp, string localFile, string remoteFileName, bool plainPassword)
        {
            Uri uri = null;
            try
            {
                uri = BuildFtpUri(ftp.HostName, ftp.Port, ftp.Path, remoteFileName);
                FtpWebRequest request = CreateFtpRequest(uri, ftp.UserName, PasswordOf(ftp, plainPassword), WebRequestMethods.Ftp.UploadFile);
                request.Timeout = System.Threading.Timeout.Infinite;
                request.ReadWriteTimeout = TIMEOUT_MS;
                using (FileStream source = File.OpenRead(localFile))
                {
                    request.ContentLength = source.Length;
                    using (Stream destination = request.GetRequestStream())
                    {
                        source.CopyTo(destination);
                    }
                }
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    log.Info("Sent " + remoteFileName + " to FTP " + uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath
                             + ": " + response.StatusDescription?.Trim());
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error("Sending " + remoteFileName + " to FTP " + (uri != null ? uri.ToString() : ftp.HostName) + " failed: " + Describe(e));
                return false;
            }
        }

        private static bool UploadSftp(FTP ftp, string localFile, string remoteFileName, bool plainPassword)
        {
            string target = CombineRemote(ftp.Path, remoteFileName);
            try
            {
                using (SftpClient client = ConnectSftp(ftp, plainPassword))
                using (FileStream source = File.OpenRead(localFile))
                {
                    client.UploadFile(source, target, true);
                    client.Disconnect();
                    log.Info("Sent " + remoteFileName + " to SFTP " + ftp.HostName + ":" + target);
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error("Sending " + remoteFileName + " to SFTP " + ftp.HostName + ":" + target + " failed: " + Describe(e));
                return false;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// ftp://host[:port] from a host name that may carry the scheme or a port, then the folder (kept as written,
        /// so "//dir/" names the absolute folder /dir the way the FTP settings page checks it) and the file name.
        /// </summary>
        private static Uri BuildFtpUri(string host, int port, string folder, string fileName)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("no FTP host name");
            }
            string address = host.Trim();
            while (address.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            {
                address = address.Substring("ftp://".Length);
            }
            UriBuilder builder = new UriBuilder("ftp://" + address);
            if (port > 0 && builder.Uri.IsDefaultPort && !HasExplicitPort(address))
            {
                builder.Port = port;
            }

            string path = builder.Uri.AbsolutePath;
            if (!string.IsNullOrEmpty(folder) && folder != "\\")
            {
                path = path.TrimEnd('/') + (folder.StartsWith("/") ? "" : "/") + folder.Replace('\\', '/');
            }
            if (!string.IsNullOrEmpty(fileName))
            {
                path = (path.EndsWith("/") ? path : path + "/") + fileName;
            }
            string authority = builder.Uri.GetLeftPart(UriPartial.Authority);
            return new Uri(authority + (path.StartsWith("/") ? path : "/" + path));
        }

        private static bool HasExplicitPort(string address)
        {
            string authority = address.Split('/')[0];
            int at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                authority = authority.Substring(at + 1);
            }
            int close = authority.LastIndexOf(']');
            int colon = authority.LastIndexOf(':');
            return colon > close;
        }

        private static FtpWebRequest CreateFtpRequest(Uri uri, string user, string password, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(user ?? "anonymous", password ?? "");
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            request.Timeout = TIMEOUT_MS;
            return request;
        }

        private static bool IsFtpNotFound(WebException e)
        {
            FtpWebResponse response = e.Response as FtpWebResponse;
            return response != null && (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable
                                        || response.StatusCode == FtpStatusCode.ActionNotTakenFilenameNotAllowed
                                        || response.StatusCode == FtpStatusCode.FileActionAborted);
        }

        private static SftpClient ConnectSftp(FTP ftp, bool plainPassword)
        {
            if (ftp == null || string.IsNullOrWhiteSpace(ftp.HostName))
            {
                throw new ArgumentException("no SFTP host name");
            }
            string host = ftp.HostName.Trim();
            foreach (string scheme in new[] { "sftp://", "ssh://", "ftp://" })
            {
                if (host.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    host = host.Substring(scheme.Length);
                }
            }
            host = host.TrimEnd('/');
            int port = ftp.Port > 0 ? ftp.Port : DEFAULT_SFTP_PORT;
            string password = PasswordOf(ftp, plainPassword) ?? "";

            KeyboardInteractiveAuthenticationMethod keyboard = new KeyboardInteractiveAuthenticationMethod(ftp.UserName);
            keyboard.AuthenticationPrompt += (sender, e) =>
            {
                foreach (AuthenticationPrompt prompt in e.Prompts)
                {
                    prompt.Response = password;
                }
            };
            ConnectionInfo connection = new ConnectionInfo(host, port, ftp.UserName,
                new PasswordAuthenticationMethod(ftp.UserName, password), keyboard);
            connection.Timeout = TimeSpan.FromMilliseconds(TIMEOUT_MS);

            SftpClient client = new SftpClient(connection);
            string expected = ftp.SshHostKeyFingerprint;
            client.HostKeyReceived += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(expected))
                {
                    log.Warn("SFTP " + host + ":" + port + " host key not checked (no fingerprint set); it is "
                             + e.HostKeyName + " SHA256:" + e.FingerPrintSHA256);
                    e.CanTrust = true;
                }
                else
                {
                    e.CanTrust = FingerprintMatches(expected, e);
                    if (!e.CanTrust)
                    {
                        log.Error("SFTP " + host + ":" + port + " host key " + e.HostKeyName + " SHA256:" + e.FingerPrintSHA256
                                  + " does not match the fingerprint set: " + expected);
                    }
                }
            };
            try
            {
                client.Connect();
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return client;
        }

        /// <summary>
        /// Compares the fingerprint set for the location (as "SHA256:base64", bare base64, MD5 "aa:bb:..", or the
        /// WinSCP form "ssh-ed25519 255 ..." whose last word is the fingerprint) with the server's host key.
        /// </summary>
        private static bool FingerprintMatches(string expected, HostKeyEventArgs e)
        {
            string[] words = expected.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string given = words[words.Length - 1];
            if (given.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
            {
                given = given.Substring("SHA256:".Length);
            }
            else if (given.StartsWith("MD5:", StringComparison.OrdinalIgnoreCase))
            {
                given = given.Substring("MD5:".Length);
            }

            string sha256 = (e.FingerPrintSHA256 ?? "").TrimEnd('=');
            if (string.Equals(given.TrimEnd('='), sha256, StringComparison.Ordinal))
            {
                return true;
            }
            string md5 = (e.FingerPrintMD5 ?? "").Replace(":", "");
            return md5.Length > 0 && string.Equals(given.Replace(":", "").Replace("-", ""), md5, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Remote path: the folder (empty: login folder) joined with the file name.</summary>
        private static string CombineRemote(string folder, string fileName)
        {
            string path = string.IsNullOrEmpty(folder) || folder == "\\" ? "" : folder.Replace('\\', '/');
            if (string.IsNullOrEmpty(fileName))
            {
                return path;
            }
            if (path.Length == 0)
            {
                return fileName;
            }
            return (path.EndsWith("/") ? path : path + "/") + fileName;
        }

        private static string PasswordOf(FTP ftp, bool plainPassword)
        {
            if (plainPassword || string.IsNullOrEmpty(ftp.Password))
            {
                return ftp.Password;
            }
            return EncryptProxy.Decrypt(ftp.Password);
        }

        private static string Describe(Exception e)
        {
            WebException web = e as WebException;
            FtpWebResponse response = web?.Response as FtpWebResponse;
            return response != null ? response.StatusDescription?.Trim() ?? e.Message : e.Message;
        }

        #endregion
    }
}
