/*
 * Reads and writes directory source records in a MongoDB collection through one shared model
 * instance, and scopes most queries by tenant id. Each paged listing method runs the same filter
 * twice: once to count the matches and once to fetch a slice, which it converts to views and wraps
 * in a page. Single-record lookups return null when the driver's First or Single throws. LDAP
 * records fetched by id pass through a step that either fills the server fields from the stored
 * connection string or rebuilds that string from those fields. Adding a record and the
 * tenant-checked update assign the tenant and encrypt passwords before the insert or replace.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;
using Renci.SshNet.Messages.Authentication;

using ValraNix.API.Entities;
using ValraNix.API.Services;
using ValraNix.API.Services.security;

using MongoDB.Bson;
using MongoDB.Driver;
using Novell.Directory.Ldap;
using MongoDB.Driver.Core.Misc;
using valranix.Services.security;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Data access for directory sources, reached through GetInstance. The constructor is private,
    /// so callers can't create a second instance with its own context.
    /// </summary>
    public class DirectorySourceModel
    {
        /// <summary>
        /// Logger keyed to the declaring type; UpdateDirectorySource uses it for debug messages.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Context used for every collection access; it is created once, in the private
        /// constructor, and shared by all calls on the instance.
        /// </summary>
        private IMongoContext database;
        /// <summary>
        /// Lazily created shared instance; it stays null until the first GetInstance call.
        /// </summary>
        private static DirectorySourceModel instance;
        /// <summary>
        /// Shared filter builder; every filter below combines its Eq, Ne, In, Regex, And and Or
        /// results by field name.
        /// </summary>
        static FilterDefinitionBuilder<DirectorySource> builder = Builders<DirectorySource>.Filter;

        /// <summary>
        /// Runs only from GetInstance, so the whole process uses one MongoContext through this
        /// model.
        /// </summary>
        private DirectorySourceModel()
        {
            database = new MongoContext();
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static DirectorySourceModel GetInstance()
        {
            if (instance == null)
            {
                instance = new DirectorySourceModel();
            }
            return instance;
        }

        /// <summary>
        /// Returns every document with no tenant filter, so records of all tenants come back.
        /// </summary>
        public List<DirectorySource> GetDirectorySources()
        {
            return database.DirectorySource.Find(d => true).ToList();
        }

        /// <summary>
        /// Pages the tenant's records whose type is anything but HL7. Ne also matches documents
        /// where the type field is missing.
        /// </summary>
        public Page<DirectorySourceView> GetDirectorySourcesLocal(int offset, int max, string tenantId)
        {
            var filter = builder.And(builder.Ne("directorySourceType", "HL7"), builder.Eq("tenantId", tenantId));
            // Counts the whole filtered set before paging, so TotalItems reflects all matches, not
            // just the returned slice.
            var count = database.DirectorySource.Find(filter).Count();
            // Limit and Skip set find options, so the server skips offset documents and then
            // returns up to max. For example, offset 20 and max 10 yields matches 21 to 30 in
            // natural order.
            var dbData = database.DirectorySource.Find(filter).Limit(max).Skip(offset).ToList();
            var result = new Page<DirectorySourceView>();
            result.Items = convertToDirectorySourceViewList(dbData);
            result.CurrentOffset = offset;
            result.CurrentMax = max;
            // The long count is narrowed to int for the page model.
            result.TotalItems = (int)count;
            return result;
        }

        /// <summary>
        /// The mirror of GetDirectorySourcesLocal. It keeps only HL7 records of the tenant and
        /// pages them the same way.
        /// </summary>
        public Page<DirectorySourceView> GetDirectorySourcesHL7(int offset, int max, string tenantId)
        {
            var filter = builder.And(builder.Eq("directorySourceType", "HL7"), builder.Eq("tenantId", tenantId));
            var count = database.DirectorySource.Find(filter).Count();
            var dbData = database.DirectorySource.Find(filter).Limit(max).Skip(offset).ToList();
            var result = new Page<DirectorySourceView>();
            result.Items = convertToDirectorySourceViewList(dbData);
            result.CurrentOffset = offset;
            result.CurrentMax = max;
            result.TotalItems = (int)count;
            return result;
        }

        /// <summary>
        /// Pages all of the tenant's records, whatever their type. The count and the fetch use the
        /// same tenant filter, so TotalItems and Items agree.
        /// </summary>
        public Page<DirectorySourceView> GetDirectorySources(int offset, int max, string tenantId)
        {
            var count = database.DirectorySource.Find(builder.Eq("tenantId", tenantId)).Count();
            var dbData = database.DirectorySource.Find(builder.Eq("tenantId", tenantId)).Limit(max).Skip(offset).ToList();
            var result = new Page<DirectorySourceView>();
            result.CurrentMax = max;
            result.CurrentOffset = offset;
            result.Items = convertToDirectorySourceViewList(dbData);
            result.TotalItems = (int)count;
            return result;
        }

        /// <summary>
        /// Unpaged list of the tenant's raw records. Unlike the by-id lookups, it does not run
        /// setConnectionString on them.
        /// </summary>
        public List<DirectorySource> GetDirectorySourcesByTenantId(string tenantId)
        {
            var dbData = database.DirectorySource
                .Find(builder.Eq("tenantId", tenantId)).ToList();
            return dbData;
        }

        /// <summary>
        /// Wraps each stored record in a view and keeps the input order. An empty input gives an
        /// empty list.
        /// </summary>
        private static List<DirectorySourceView> convertToDirectorySourceViewList(List<DirectorySource> listDirectorySource)
        {
            List<DirectorySourceView> result = new List<DirectorySourceView>();
            foreach (DirectorySource item in listDirectorySource)
            {
                result.Add(new DirectorySourceView(item));
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive substring search on name or type, restricted to the tenant and paged
        /// like the listings.
        /// </summary>
        public Page<DirectorySourceView> Search(string query, int offset, int max, string tenantId)
        {
            // Escaping makes characters such as "." or "*" in the query match literally. The
            // pattern has no anchors, so "ap" matches a type of "LDAP". A null query is replaced
            // before escaping, so Regex.Escape never receives null here.
            BsonRegularExpression regex = BsonRegularExpression.Create(new Regex(@"" + Regex.Escape(query ?? "") + "", RegexOptions.IgnoreCase));
            // Either regex may match, but the tenant condition must always hold.
            var filter = builder.And(builder.Or(
                                                builder.Regex("name", regex),
                                                builder.Regex("directorySourceType", regex)
                                                ),
                                     builder.Eq("tenantId", tenantId)
                                     );
            var listDir = database.DirectorySource.Find(filter)
                                                        .Limit(max)
                                                        .Skip(offset)
                                                        .ToList();

            // The count reuses the same filter without Limit and Skip, so it covers all matches.
            int count = (int)database.DirectorySource.Find(filter).Count();
            Page<DirectorySourceView> result = new Page<DirectorySourceView>();
            result.Items = convertToDirectorySourceViewList(listDir);
            result.CurrentOffset = offset;
            result.CurrentMax = max;
            result.TotalItems = count;
            return result;
        }

        /// <summary>
        /// Looks up one record by _id and normalises its LDAP connection fields before returning
        /// it. It returns null when nothing matches, because First throws, or when
        /// setConnectionString throws.
        /// </summary>
        public DirectorySource GetDirectorySource(string id)
        {
            DirectorySource Item;
            try
            {
                // First throws when no document has this id; the catch below turns that into null.
                Item = database.DirectorySource.Find(builder.Eq("_id", id)).First();
                // The record is changed in memory only; nothing is written back here.
                this.setConnectionString(Item);
            }
            catch
            {
                Item = null;
            }
            return Item;
        }

        /// <summary>
        /// Fetches every record whose _id is in the array and normalises each one. Ids with no
        /// match are simply absent, and any exception makes the whole call return null.
        /// </summary>
        public List<DirectorySource> GetDirectorySourceByIds(string[] id)
        {
            try
            {
                List<DirectorySource> Item = database.DirectorySource.Find(builder.In("_id", id)).ToList();
                for (int i = 0; (i < Item.Count); i++)
                {
                    this.setConnectionString(Item[i]);
                }
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only records of type LDAP are changed; every other type passes through untouched. The
        /// same object is returned, so callers may ignore the return value.
        /// </summary>
        private DirectorySource setConnectionString(DirectorySource record)
        {
            DirectorySourceType directorySourceType = record.DirectorySourceType;
            switch (directorySourceType)
            {
                case DirectorySourceType.LDAP:
                    // Stays null unless a non-empty connection string exists to parse.
                    string[] data = null;
                    if (record.ConnectionString != null && !record.ConnectionString.Equals(""))
                    {
                        data = LDAPService.parseConnectionString(record);
                    }
                    // The stored fields win: the parsed data is used only when server, port and
                    // base DN are all null or empty.
                    if (((record.ldapserver == null) || record.ldapserver.Equals("")) && ((record.ldapport == null) || record.ldapport.Equals("")) && ((record.ldapbasedn == null) || record.ldapbasedn.Equals("")))
                    {
                        if (data != null)
                        {
                            // Takes the parsed parts at positions 0, 1, 2, 5 and 6 as protocol,
                            // server, port, base DN and root, then rebuilds the string from the
                            // first four.
                            record.ldapprotocol = data[0];
                            record.ldapserver = data[1];
                            record.ldapport = data[2];
                            record.ldapbasedn = data[5];
                            record.ldaproot = data[6];
                            record.ConnectionString = data[0] + "://" + data[1] + ((data[2] == null || data[2].Equals("")) ? "" : ":" + data[2]) + "/" + data[5];
                        }
                    }
                    else
                    {
                        record.ConnectionString = record.ldapprotocol + "://" + record.ldapserver + ((record.ldapport == null || record.ldapport.Equals("")) ? "" : ":" + record.ldapport) + "/" + record.ldapbasedn;
                    }
                    break;

            }
            return record;
        }

        /// <summary>
        /// Resolves a configuration's list of directory source ids into records, in the
        /// configuration's order. The result stays null when the configuration or its list is
        /// missing, and also when the list is empty, because the list is created only on the first
        /// iteration.
        /// </summary>
        public List<DirectorySource> GetDirectorySourceByConfig(string id)
        {
            Configuration configuration = ConfigurationModel.GetInstance().GetConfiguration(id);//contiene ids de directory soures

            List<DirectorySource> result = null;

            if (configuration != null)
            {
                List<ConfigurationDS> configurationSources = configuration.listConfigurationDS;
                if (configurationSources != null)
                {
                    for (int i = 0; i < configuration.listConfigurationDS.Count; i++)
                    {
                        // Each id goes through GetDirectorySource, which already runs
                        // setConnectionString and returns null for an unknown id.
                        DirectorySource dsource = this.GetDirectorySource(configuration.listConfigurationDS[i].DirectorySourceId);
                        if (result == null)
                        {
                            result = new List<DirectorySource>();
                        }
                        // The record is added even when the lookup returned null.
                        result.Add(dsource);

                        this.setConnectionString(dsource);
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first record with this exact name across all tenants, or null when none
        /// matches.
        /// </summary>
        public DirectorySource GetDirectorySourceByName(string name)
        {
            DirectorySource Item;
            try
            {
                Item = database.DirectorySource.Find(builder.Eq("name", name)).First();
            }
            catch
            {
                Item = null;
            }
            return Item;
        }

        /// <summary>
        /// Reports whether the tenant already has a record of the given type whose field mapping,
        /// search filter, protocol, server, port and base DN each equal the arguments, ignoring
        /// case.
        /// </summary>
        public bool checkDirectorySourceForLdap(String fieldMapping, String searchFilter, String ldapprotocol, String ldapserver, String ldapport, String ldapbasedn, String directorySourceType, String tenantId)
        {
            // The pattern is anchored with ^ and $ and escaped, which turns the regex into a
            // case-insensitive whole-value equality. Regex.Escape throws on a null argument, so
            // every string parameter must be non-null.
            var regexfieldMapping = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(fieldMapping) + "$", RegexOptions.IgnoreCase));
            var regexsearchFilter = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(searchFilter) + "$", RegexOptions.IgnoreCase));
            var regexldapprotocol = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapprotocol) + "$", RegexOptions.IgnoreCase));
            var regexldapserver = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapserver) + "$", RegexOptions.IgnoreCase));
            var regexldapport = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapport) + "$", RegexOptions.IgnoreCase));
            var regexldapbasedn = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapbasedn) + "$", RegexOptions.IgnoreCase));
            FilterDefinition<DirectorySource> filter =
            builder.And(
                builder.And(
                    builder.Regex("fieldMapping", regexfieldMapping),
                    builder.Regex("searchFilter", regexsearchFilter),
                    builder.Regex("ldapprotocol", regexldapprotocol),
                    builder.Regex("ldapserver", regexldapserver),
                    builder.Regex("ldapport", regexldapport),
                    builder.Regex("ldapbasedn", regexldapbasedn)
                    ),
                builder.Eq("directorySourceType", directorySourceType),
                builder.Eq("tenantId", tenantId)
                );
            return database.DirectorySource.Find(filter).Count() > 0;
        }

        /// <summary>
        /// Same filter as checkDirectorySourceForLdap, but it returns the first match or null. The
        /// regexes are built outside the try, so a null argument still throws.
        /// </summary>
        public DirectorySource getDirectorySourceForLdap(String fieldMapping, String searchFilter, String ldapprotocol, String ldapserver, String ldapport, String ldapbasedn, String directorySourceType, String tenantId)
        {
            var regexfieldMapping = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(fieldMapping) + "$", RegexOptions.IgnoreCase));
            var regexsearchFilter = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(searchFilter) + "$", RegexOptions.IgnoreCase));
            var regexldapprotocol = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapprotocol) + "$", RegexOptions.IgnoreCase));
            var regexldapserver = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapserver) + "$", RegexOptions.IgnoreCase));
            var regexldapport = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapport) + "$", RegexOptions.IgnoreCase));
            var regexldapbasedn = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(ldapbasedn) + "$", RegexOptions.IgnoreCase));
            FilterDefinition<DirectorySource> filter =
            builder.And(
                builder.And(
                    builder.Regex("fieldMapping", regexfieldMapping),
                    builder.Regex("searchFilter", regexsearchFilter),
                    builder.Regex("ldapprotocol", regexldapprotocol),
                    builder.Regex("ldapserver", regexldapserver),
                    builder.Regex("ldapport", regexldapport),
                    builder.Regex("ldapbasedn", regexldapbasedn)
                    ),
                builder.Eq("directorySourceType", directorySourceType),
                builder.Eq("tenantId", tenantId)
                );
            try
            {
                DirectorySource Item = database.DirectorySource.Find(filter).First();
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Duplicate check on field mapping, search filter and the stored connection string rather
        /// than the separate LDAP fields. Those three are compared case-insensitively as whole
        /// values; type and tenant are compared exactly.
        /// </summary>
        public bool checkDirectorySourceByFieldMappingSearchFilterConnectionStringAndType(String fieldMapping, String searchFilter, String connectionString, String directorySourceType, String tenantId)
        {
            var regexfieldMapping = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(fieldMapping) + "$", RegexOptions.IgnoreCase));
            var regexsearchFilter = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(searchFilter) + "$", RegexOptions.IgnoreCase));
            var regexconnectionString = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(connectionString) + "$", RegexOptions.IgnoreCase));
            FilterDefinition<DirectorySource> filter =
            builder.And(
                builder.And(
                    builder.Regex("fieldMapping", regexfieldMapping),
                    builder.Regex("searchFilter", regexsearchFilter),
                    builder.Regex("connectionString", regexconnectionString)
                    ),
                builder.Eq("directorySourceType", directorySourceType),
                builder.Eq("tenantId", tenantId)
                );
            return database.DirectorySource.Find(filter).Count() > 0;
        }

        /// <summary>
        /// Returns the first record that matches the same filter as the check above, or null when
        /// none does. Null arguments throw before the try is reached.
        /// </summary>
        public DirectorySource GetDirectorySourceByFieldMappingSearchFilterConnectionStringAndType(String fieldMapping, String searchFilter, String connectionString, String directorySourceType, String tenantId)
        {
            var regexfieldMapping = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(fieldMapping) + "$", RegexOptions.IgnoreCase));
            var regexsearchFilter = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(searchFilter) + "$", RegexOptions.IgnoreCase));
            var regexconnectionString = BsonRegularExpression.Create(new Regex("^" + Regex.Escape(connectionString) + "$", RegexOptions.IgnoreCase));
            FilterDefinition<DirectorySource> filter =
            builder.And(
                builder.And(
                    builder.Regex("fieldMapping", regexfieldMapping),
                    builder.Regex("searchFilter", regexsearchFilter),
                    builder.Regex("connectionString", regexconnectionString)
                    ),
                builder.Eq("directorySourceType", directorySourceType),
                builder.Eq("tenantId", tenantId)
                );
            try
            {
                DirectorySource Item = database.DirectorySource.Find(filter).First();
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first of the tenant's records with this type, or null. Which one comes first
        /// among several is not fixed by any sort.
        /// </summary>
        public DirectorySource GetDirectorySourceByTypeAndTenantId(string type, string tenantId)
        {
            try
            {
                DirectorySource Item = database.DirectorySource.Find(builder.And(builder.Eq("directorySourceType", type),
                                                                     builder.Eq("tenantId", tenantId))).First();
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All of the tenant's records of this type. Any driver exception yields null rather than
        /// an empty list.
        /// </summary>
        public List<DirectorySource> GetDirectorySourceListByTypeAndTenantId(string type, string tenantId)
        {
            try
            {
                List<DirectorySource> Item = database.DirectorySource.Find(builder.And(builder.Eq("directorySourceType", type),
                                                                           builder.Eq("tenantId", tenantId))).ToList();
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unpaged form of the non-HL7 tenant filter used by GetDirectorySourcesLocal.
        /// </summary>
        public List<DirectorySource> GetDirectorySourceListWithOutHL7AndTenantId(string tenantId)
        {
            try
            {
                List<DirectorySource> Item = database.DirectorySource.Find(builder.And(builder.Ne("directorySourceType", "HL7"),
                    builder.Eq("tenantId", tenantId))).ToList();
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Single throws when there is no match or more than one, so both a missing name and a
        /// duplicate name in the tenant return null.
        /// </summary>
        public DirectorySource GetDirectorySourceByNameAndTenantId(string name, string tenantId)
        {
            try
            {
                DirectorySource Item = database.DirectorySource.Find(builder.And(builder.Eq("name", name),
                                                             builder.Eq("tenantId", tenantId))).Single();
                return Item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports whether any record, in any tenant, has this HL7 CSV name.
        /// </summary>
        public Boolean ExistDirectorySourceByCSV(string csvName)
        {
            DirectorySource ds = new DirectorySource();
            try
            {
                // First throws InvalidOperationException when nothing matches, and that becomes
                // false; a found document returns true.
                ds = database.DirectorySource.Find(builder.Eq("hl7CsvName", csvName)).First();
                if (ds != null)
                {
                    return true;
                }
            }
            catch (System.ArgumentNullException)
            {
                return false;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Assigns a fresh ObjectId string, which replaces any id the caller set. It encrypts a
        /// non-null password and stamps the tenant before inserting, and returns the same mutated
        /// object.
        /// </summary>
        public DirectorySource AddDirectorySource(DirectorySource item, string tenantId)
        {
            item.Id = ObjectId.GenerateNewId().ToString();
            if (item.Password != null)
            {
                item.Password = EncryptProxy.Encrypt(item.Password);
            }
            item.TenantId = tenantId;
            database.DirectorySource.InsertOne(item);
            return item;
        }

        /// <summary>
        /// True only when exactly one document was deleted; an unknown id gives false. There is no
        /// tenant check here.
        /// </summary>
        public Boolean RemoveDirectorySource(string id)
        {
            var result = database.DirectorySource.DeleteOne(builder.Eq("_id", id));
            return result.DeletedCount == 1;
        }

        /// <summary>
        /// Replaces the stored record with item after checking that the stored record belongs to
        /// this tenant. It throws when the tenant is absent or differs.
        /// </summary>
        public Boolean UpdateDirectorySource(string id, DirectorySource item, string tenantId)
        {
            item.Id = id;

            // The previous record supplies both the stored password, used for comparison, and the
            // owning tenant.
            DirectorySource previousDirectorySource = GetDirectorySource(id);
            if (item.Password != null)
            {
                // This protects Directory Passwords from being changed if sent back encrypted from the admin
                if (previousDirectorySource.Password != null && previousDirectorySource.Password.Equals(item.Password))
                {
                    log.Debug("Desencryption of the remote LDAP password.");
                }
                else
                {
                    log.Debug("Encryption of the remote LDAP password.");
                    item.Password = EncryptProxy.Encrypt(item.Password);
                }
            }

            // Verifica que no puede editar un Directory Source que sea de otro acompany 
            if (previousDirectorySource.TenantId == null || tenantId != previousDirectorySource.TenantId)
            {
                log.Debug("This is not your tenant");
                throw new Exception("This is not your tenant");
            }
            item.TenantId = tenantId;
            // The replacement is a full document, so fields missing from item are removed from the
            // stored record.
            var result = database.DirectorySource.ReplaceOne(
                        Builders<DirectorySource>.Filter.Where(r => r.Id.Equals(id)),
                        item,
                        new UpdateOptions { IsUpsert = true });
            // Uses ModifiedCount, which is zero when the replacement is identical to the stored
            // document or when the upsert inserts a new one. Both cases return false.
            return result.ModifiedCount >= 1;
        }

        /// <summary>
        /// Full replacement with upsert and no tenant check or password encryption, so item is
        /// stored exactly as given. The return value follows the same ModifiedCount rule as
        /// UpdateDirectorySource.
        /// </summary>
        public Boolean UpdateDirectorySourceFromMigration(string id, DirectorySource item)
        {
            var result = database.DirectorySource.ReplaceOne(
                        Builders<DirectorySource>.Filter.Where(r => r.Id.Equals(id)),
                        item,
                        new UpdateOptions { IsUpsert = true });
            return result.ModifiedCount >= 1;
        }
    }
}
