using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;
using ValraNix.API.Entities;
using ValraNix.API.Models;

namespace ValraNix.API.Services
{
    /// <summary>
    /// The client installers handed out for a group, made from the files of the updates folder
    /// (appSettings "updatesPath", which must end with "/"; AvailableUpdatesController stores each uploaded client
    /// version there under its AvailableUpdate.Path). The files handed out live in its subfolder "Packages/".
    ///
    /// - GetInstallerForGroup: the installer of the client version offered to the group (Group.AvailableVersion),
    ///   copied to Packages/ under its AvailableUpdate.Path (downloaded as that name + ".exe").
    /// - GenerateProfile: the group's profile installer Packages/Setup_{groupId}.exe (downloaded as "Setup.exe"):
    ///   that installer with the group's profile appended after its last byte, so that one file installs the client
    ///   and tells it its server and group. Layout of the end of the file:
    ///   [installer bytes][profile XML, UTF-8][profile length, 4 bytes little endian]["VNXPROF1", 8 ASCII bytes].
    ///   The profile: &lt;valranixProfile version="1"&gt; with server (host[:port] the request came to), groupId,
    ///   groupName, tenantId, configurationId and, when the group has a version, update (id, version, name, file).
    /// - GenerateInstallerFileName: the download name of the generic client package (api/getClientPackage), which
    ///   carries the server (packageInfo, e.g. "ValraNix_HTTPS_host_console") and the group id:
    ///   "{packageInfo}_{groupId}.exe" ("Setup_{groupId}.exe" without packageInfo).
    /// Files are rebuilt only when their source or profile changed, through a temporary file, so a download never
    /// sees half a file; the caller reads the file under filesLock, so a request for another host does not replace it
    /// in between.
    /// </summary>
    public class ClientPackageGeneratorService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>appSettings key of the updates folder (ends with "/").</summary>
        public const string UPDATES_PATH_SETTING = "updatesPath";

        /// <summary>Subfolder of the updates folder holding the files handed out (as the callers read them).</summary>
        public const string PACKAGES_FOLDER = "Packages/";

        private const string INSTALLER_PREFIX = "Setup_";
        private const string INSTALLER_EXTENSION = ".exe";
        private const string PROFILE_VERSION = "1";
        private static readonly byte[] PROFILE_MAGIC = Encoding.ASCII.GetBytes("VNXPROF1");

        private static readonly char[] InvalidFileNameChars =
            { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>Held while the files of Packages/ are made and while a caller reads the one it was given.</summary>
        internal static readonly object filesLock = new object();

        /// <summary>
        /// Makes (or keeps, when up to date) the group's profile installer in Packages/ for a client that reaches this
        /// server at host, and gives its file name. When the group has no client version, or its installer file is
        /// missing (or there is no such group), no profile installer exists (an old one is removed) and the name given
        /// is not found by the caller.
        /// </summary>
        public static string GenerateProfile(Group group, string host)
        {
            // The name is made before any check, so it is returned even without a group
            // ("Setup_.exe" when the id is empty or null).
            string fileName = INSTALLER_PREFIX + SafeName(group?.Id) + INSTALLER_EXTENSION;
            string target = PackagesFolder() + fileName;

            AvailableUpdate update = UpdateOf(group);
            string installer = update == null ? null : UpdatesFolder() + SafeName(update.Path);
            // Built outside the lock, since it depends only on the group, the host and the update.
            byte[] profile = update == null ? null : Profile(group, host, update);

            lock (filesLock)
            {
                // A missing installer also removes an old profile installer, so a version no
                // longer offered is never handed out.
                if (installer == null || !File.Exists(installer))
                {
                    log.Error("ClientPackageGeneratorService->GenerateProfile>> group " + group?.Id + ": "
                        + (update == null ? "no such group or no client version offered (AvailableVersion " + group?.AvailableVersion + ")"
                                          : "installer " + installer + " not found") + "; no profile installer");
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    return fileName;
                }

                if (IsProfileInstallerUpToDate(target, installer, profile))
                {
                    log.Debug("ClientPackageGeneratorService->GenerateProfile>> " + target + " is up to date");
                }
                else
                {
                    WriteAtomically(target, output =>
                    {
                        using (FileStream input = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            input.CopyTo(output);
                        }
                        output.Write(profile, 0, profile.Length);
                        // The length is always written little endian, whatever the platform's byte
                        // order, so a reader takes the last 8 bytes as the marker and the 4 before
                        // them as the profile length. For example, a 300-byte profile ends the
                        // file with 2C 01 00 00 followed by the marker.
                        output.Write(BitConverter.IsLittleEndian ? BitConverter.GetBytes(profile.Length) : Reverse(BitConverter.GetBytes(profile.Length)), 0, 4);
                        output.Write(PROFILE_MAGIC, 0, PROFILE_MAGIC.Length);
                    });
                    log.Debug("ClientPackageGeneratorService->GenerateProfile>> made " + target + " from " + installer + " for " + host);
                }
            }
            return fileName;
        }

        /// <summary>
        /// Download name of the client package for the group: "{packageInfo}_{groupId}.exe", packageInfo being what
        /// the caller puts in it (product, protocol, server name, client kind); "Setup_{groupId}.exe" when it is empty.
        /// Characters a Windows file name cannot hold become "-".
        /// </summary>
        public static string GenerateInstallerFileName(Group group, string packageInfo)
        {
            if (group == null)
            {
                throw new ArgumentNullException(nameof(group));
            }
            string info = SafeName(packageInfo);
            // An empty or whitespace packageInfo gives "Setup_{groupId}.exe". A null group is
            // rejected above, but a null id only leaves the id part empty.
            string fileName = (info.Length == 0 ? INSTALLER_PREFIX : info + "_") + SafeName(group.Id) + INSTALLER_EXTENSION;
            log.Debug("ClientPackageGeneratorService->GenerateInstallerFileName>> " + fileName);
            return fileName;
        }

        /// <summary>
        /// Puts the installer of the group's client version in Packages/ (copied again when the one in the updates
        /// folder changed) and gives its name there, without extension. When there is no such group or it has no
        /// client version, the name given ("Setup_{groupId}", which this class never writes) is not found by the caller.
        /// </summary>
        public static string GetInstallerForGroup(Group group)
        {
            string packages = PackagesFolder();
            AvailableUpdate update = UpdateOf(group);
            if (update == null)
            {
                log.Error("ClientPackageGeneratorService->GetInstallerForGroup>> group " + group?.Id
                    + ": no such group or no client version offered (AvailableVersion " + group?.AvailableVersion + ")");
                // This name has no extension, like the update name returned below.
                return INSTALLER_PREFIX + SafeName(group?.Id);
            }
            // SafeName turns '/' and '\' into '-', so the name is a single file name inside the
            // folder.
            string fileName = SafeName(update.Path);
            string source = UpdatesFolder() + fileName;
            string target = packages + fileName;

            lock (filesLock)
            {
                if (!File.Exists(source))
                {
                    log.Error("ClientPackageGeneratorService->GetInstallerForGroup>> group " + group.Id + ": installer "
                        + source + " not found");
                    return fileName;
                }
                var sourceInfo = new FileInfo(source);
                var targetInfo = new FileInfo(target);
                // A copy is made when the target is missing, differs in size, or is older than the
                // source.
                if (!targetInfo.Exists || targetInfo.Length != sourceInfo.Length || targetInfo.LastWriteTimeUtc < sourceInfo.LastWriteTimeUtc)
                {
                    WriteAtomically(target, output =>
                    {
                        using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            input.CopyTo(output);
                        }
                    });
                    log.Debug("ClientPackageGeneratorService->GetInstallerForGroup>> copied " + source + " to " + target);
                }
            }
            return fileName;
        }

        private static AvailableUpdate UpdateOf(Group group)
        {
            if (group == null || string.IsNullOrWhiteSpace(group.AvailableVersion))
            {
                return null;
            }
            AvailableUpdate update = AvailableUpdatesModel.GetInstance().GetAvailableUpdate(group.AvailableVersion);
            // An update without a Path has no installer file, so it counts as no version offered.
            if (update == null || string.IsNullOrWhiteSpace(update.Path))
            {
                return null;
            }
            return update;
        }

        private static byte[] Profile(Group group, string host, AvailableUpdate update)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };
            using (var memory = new MemoryStream())
            {
                using (XmlWriter xml = XmlWriter.Create(memory, settings))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElement("valranixProfile");
                    xml.WriteAttributeString("version", PROFILE_VERSION);
                    xml.WriteElementString("server", host ?? "");
                    xml.WriteElementString("groupId", group.Id ?? "");
                    xml.WriteElementString("groupName", group.Name ?? "");
                    xml.WriteElementString("tenantId", group.TenantId ?? "");
                    xml.WriteElementString("configurationId", group.ConfigurationId ?? "");
                    if (update != null)
                    {
                        xml.WriteStartElement("update");
                        xml.WriteAttributeString("id", update.Id ?? "");
                        xml.WriteAttributeString("version", update.Version ?? "");
                        xml.WriteAttributeString("name", update.Name ?? "");
                        xml.WriteAttributeString("file", update.Path ?? "");
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                }
                // Taken after the XmlWriter is disposed, so everything it buffered is in the
                // stream.
                return memory.ToArray();
            }
        }

        private static bool IsProfileInstallerUpToDate(string target, string installer, byte[] profile)
        {
            var targetInfo = new FileInfo(target);
            var installerInfo = new FileInfo(installer);
            // Tail = profile + 4-byte length + 8-byte marker. For example, a 300-byte profile
            // gives 312, so an up-to-date target is exactly the installer length + 312 bytes.
            int tailLength = profile.Length + 4 + PROFILE_MAGIC.Length;
            // A missing target, a size that does not match, or a target older than the installer
            // means it must be rebuilt; only then are its bytes worth reading.
            if (!targetInfo.Exists || targetInfo.Length != installerInfo.Length + tailLength
                || targetInfo.LastWriteTimeUtc < installerInfo.LastWriteTimeUtc)
            {
                return false;
            }
            var tail = new byte[tailLength];
            using (FileStream stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length check above guarantees the file holds at least tailLength bytes, so
                // this seek stays within it.
                stream.Seek(-tailLength, SeekOrigin.End);
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until the whole tail is in.
                // An early end of stream counts as out of date.
                while (read < tailLength)
                {
                    int n = stream.Read(tail, read, tailLength - read);
                    if (n <= 0)
                    {
                        return false;
                    }
                    read += n;
                }
            }
            // Only the profile bytes and the marker are compared. A different host, group or
            // version changes the profile and forces a rebuild.
            return tail.AsSpan(0, profile.Length).SequenceEqual(profile)
                && tail.AsSpan(tailLength - PROFILE_MAGIC.Length).SequenceEqual(PROFILE_MAGIC);
        }

        private static void WriteAtomically(string target, Action<Stream> write)
        {
            // The temporary file sits next to the target, so the move below is a rename within one
            // folder. The GUID keeps an earlier leftover from blocking FileMode.CreateNew.
            string temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                {
                    write(output);
                }
                // Replaces the target in one step, so a reader sees either the old whole file or
                // the new one.
                File.Move(temporary, target, true);
            }
            finally
            {
                // This only finds the file when writing or moving failed. After a successful move
                // the temporary name no longer exists.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        private static byte[] Reverse(byte[] bytes)
        {
            Array.Reverse(bytes);
            return bytes;
        }

        private static string UpdatesFolder()
        {
            string folder = ConfigurationManager.AppSettings[UPDATES_PATH_SETTING];
            if (string.IsNullOrWhiteSpace(folder))
            {
                // Without this check a missing setting would give paths relative to the working
                // folder.
                throw new InvalidOperationException("appSettings " + UPDATES_PATH_SETTING + " (the client updates folder) is not set");
            }
            return folder;
        }

        /// <summary>The Packages folder as the callers build its path (updatesPath + "Packages/"), made when missing.</summary>
        private static string PackagesFolder()
        {
            string folder = UpdatesFolder() + PACKAGES_FOLDER;
            // Does nothing when the folder exists. It is created on every call, so a new updates
            // folder works without setup.
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "";
            }
            var sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
            {
                // Control characters and the listed characters become '-', e.g. "a/b:c" becomes
                // "a-b-c".
                sb.Append(char.IsControl(c) || Array.IndexOf(InvalidFileNameChars, c) >= 0 ? '-' : c);
            }
            // Windows names cannot end in a dot or space. Leading ones go too, e.g. " ..x. " gives
            // "x", and a name of only dots gives "".
            return sb.ToString().Trim('.', ' ');
        }
    }
}
