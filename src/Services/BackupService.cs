using log4net;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using ValraNix.API.Entities;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Backups of the program's data to a backup location, and delayed cleaning of temporary folders.
    /// </summary>
    public class BackupService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string DATA_FOLDER = "mongo/";

        // Cleaning timers still waiting, kept referenced until they have run.
        private static readonly HashSet<Timer> pendingCleans = new HashSet<Timer>();

        /// <summary>
        /// Makes the backup <c>&lt;name&gt;&lt;date&gt;.zip</c> and puts it into the folder of the FTP/SFTP location.
        /// The zip holds every collection of the program's MongoDB database as <c>mongo/&lt;collection&gt;.json</c>
        /// (one document a line, MongoDB relaxed extended JSON, as mongoexport writes it and mongoimport reads it).
        /// </summary>
        /// <param name="name">start of the file name (BackupsJob: schedule name + "_")</param>
        /// <param name="location">the location as stored (password encrypted)</param>
        /// <param name="date">rest of the file name (BackupsJob: yyyy-MM-dd-HHmmss)</param>
        /// <returns>true when the zip was made and sent; false when no location is given</returns>
        /// <exception cref="Exception">the zip could not be made or sent (the reason is in the message)</exception>
        public static bool createBackup(string name, FTP location, string date)
        {
            if (location == null)
            {
                log.Error("No backup location given for backup " + name + date);
                return false;
            }

            string fileName = MakeFileName(name + date) + ".zip";
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + fileName);
            try
            {
                using (FileStream zipFile = new FileStream(tempFile, FileMode.CreateNew))
                using (ZipArchive zip = new ZipArchive(zipFile, ZipArchiveMode.Create))
                {
                    int collections = AddDatabase(zip);
                    log.Info("Backup " + fileName + " holds " + collections + " collections");
                }

                if (!FtpService.uploadFile(location, tempFile, fileName, false))
                {
                    // BackupsJob records the message of a failed backup as the schedule's status.
                    throw new IOException("Backup " + fileName + " could not be sent to " + location.Name + " ("
                                          + location.HostName + (location.Port > 0 ? ":" + location.Port : "") + ")");
                }
                return true;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (Exception e)
                {
                    log.Warn("Cannot delete the temporary backup file " + tempFile + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes everything inside <paramref name="directory"/> (the folder itself stays) after
        /// <paramref name="delayMs"/> milliseconds.
        /// </summary>
        /// <param name="state">passed on to the cleaning run and logged with it (may be null)</param>
        public static void ScheduleClean(object state, string directory, int delayMs)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                log.Error("No folder given to clean");
                return;
            }
            Timer timer = null;
            timer = new Timer(s =>
            {
                try
                {
                    Clean(directory, s);
                }
                finally
                {
                    lock (pendingCleans)
                    {
                        pendingCleans.Remove(timer);
                    }
                    timer.Dispose();
                }
            }, state, Timeout.Infinite, Timeout.Infinite);
            lock (pendingCleans)
            {
                pendingCleans.Add(timer);
            }
            timer.Change(Math.Max(0, delayMs), Timeout.Infinite);
            log.Debug("Folder " + directory + " will be cleaned in " + delayMs + " ms");
        }

        private static void Clean(string directory, object state)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    log.Debug("Folder " + directory + " to clean is not there");
                    return;
                }
                DirectoryInfo folder = new DirectoryInfo(directory);
                foreach (FileInfo file in folder.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo sub in folder.GetDirectories())
                {
                    sub.Delete(true);
                }
                log.Debug("Folder " + directory + " cleaned" + (state != null ? " (" + state + ")" : ""));
            }
            catch (Exception e)
            {
                log.Error("Cleaning folder " + directory + " failed: " + e.Message);
            }
        }

        /// <summary>Writes each collection of the program's database into the zip; returns how many.</summary>
        private static int AddDatabase(ZipArchive zip)
        {
            // MongoContext keeps its IMongoDatabase to itself; a collection's Database is that same database.
            IMongoDatabase database = new MongoContext().Migration.Database;
            JsonWriterSettings jsonSettings = new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson, Indent = false };

            int count = 0;
            List<string> names = database.ListCollectionNames().ToList();
            names.Sort(StringComparer.Ordinal);
            foreach (string collectionName in names)
            {
                if (collectionName.StartsWith("system."))
                {
                    continue;
                }
                IMongoCollection<BsonDocument> collection = database.GetCollection<BsonDocument>(collectionName);
                ZipArchiveEntry entry = zip.CreateEntry(DATA_FOLDER + MakeFileName(collectionName) + ".json", CompressionLevel.Optimal);
                long documents = 0;
                using (StreamWriter writer = new StreamWriter(entry.Open()))
                using (IAsyncCursor<BsonDocument> cursor = collection.Find(FilterDefinition<BsonDocument>.Empty).ToCursor())
                {
                    while (cursor.MoveNext())
                    {
                        foreach (BsonDocument document in cursor.Current)
                        {
                            writer.WriteLine(document.ToJson(jsonSettings));
                            documents++;
                        }
                    }
                }
                log.Debug("Backup: collection " + collectionName + ", " + documents + " documents");
                count++;
            }
            return count;
        }

        /// <summary>Replaces characters a file name cannot hold.</summary>
        private static string MakeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = (name ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '\\' || chars[i] == '/')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
