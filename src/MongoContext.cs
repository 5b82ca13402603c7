using System;
using log4net;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using ValraNix.API.Entities;

namespace ValraNix.API
{
    /// <summary>
    /// All instances share one static IMongoDatabase. The first instance constructed reads the
    /// configuration and connects, and later instances reuse that connection.
    /// </summary>
    public class MongoContext : IMongoContext
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object sync = new object();
        private static IMongoDatabase database;

        public MongoContext()
        {
            // The lock makes concurrent first constructions register the conventions and build the
            // client only once.
            lock (sync)
            {
                if (database == null)
                {
                    // Conventions take effect when a type's class map is first built, so this must
                    // run before any entity is serialised. The filter t => true applies them to
                    // every type. Member names are stored as camelCase elements, and stored
                    // elements with no matching member are skipped instead of failing
                    // deserialisation.
                    ConventionRegistry.Register("valranix", new ConventionPack
                    {
                        new CamelCaseElementNameConvention(),
                        new IgnoreExtraElementsConvention(true)
                    }, t => true);
                    // Program.ConfigurationApp is used when it is set. Otherwise config.json is
                    // read from the application's base directory.
                    IConfiguration config = valranix.Program.ConfigurationApp ?? new ConfigurationBuilder()
                        .SetBasePath(AppContext.BaseDirectory).AddJsonFile("config.json").Build();
                    // The configuration indexer returns null for a missing key.
                    string connection = config["MongoDB:ConnectionString"];
                    string name = config["MongoDB:Database"];
                    logger.Info("Connecting to MongoDB database " + name);
                    database = new MongoClient(connection).GetDatabase(name);
                }
            }
        }

        /// <summary>
        /// GetCollection is called on every property access. The string literal is the actual
        /// collection name and does not pass through the camelCase convention, which only affects
        /// element names. Renaming a property does not rename its collection.
        /// </summary>
        public IMongoCollection<Aspect> Aspect => database.GetCollection<Aspect>("Aspect");
        public IMongoCollection<AvailableUpdate> AvailableUpdates => database.GetCollection<AvailableUpdate>("AvailableUpdates");
        public IMongoCollection<BackupSchedule> BackupSchedules => database.GetCollection<BackupSchedule>("BackupSchedules");
        public IMongoCollection<BackupTaken> BackupTaken => database.GetCollection<BackupTaken>("BackupTaken");
        public IMongoCollection<ClientCompatibilityList> ClientCompatibilityList => database.GetCollection<ClientCompatibilityList>("ClientCompatibilityList");
        public IMongoCollection<ClientVersion> ClientVersion => database.GetCollection<ClientVersion>("ClientVersion");
        public IMongoCollection<Configuration> Configurations => database.GetCollection<Configuration>("Configurations");
        public IMongoCollection<ConsoleEvent> ConsoleEvent => database.GetCollection<ConsoleEvent>("ConsoleEvent");
        public IMongoCollection<ConsoleEventWeb> ConsoleEventWeb => database.GetCollection<ConsoleEventWeb>("ConsoleEventWeb");
        public IMongoCollection<Device> Device => database.GetCollection<Device>("Device");
        public IMongoCollection<DirectorySource> DirectorySource => database.GetCollection<DirectorySource>("DirectorySource");
        public IMongoCollection<ExecutedScript> ExecutedScript => database.GetCollection<ExecutedScript>("ExecutedScript");
        public IMongoCollection<FTP> FTP => database.GetCollection<FTP>("FTP");
        public IMongoCollection<GenericEnvironmentConfiguration> GenericEnvironmentConfiguration => database.GetCollection<GenericEnvironmentConfiguration>("GenericEnvironmentConfiguration");
        public IMongoCollection<Group> Groups => database.GetCollection<Group>("Groups");
        public IMongoCollection<HL7Facility> HL7Facility => database.GetCollection<HL7Facility>("HL7Facility");
        public IMongoCollection<HL7FeedLog> HL7FeedLog => database.GetCollection<HL7FeedLog>("HL7FeedLog");
        public IMongoCollection<HL7Patient> HL7Patient => database.GetCollection<HL7Patient>("HL7Patient");
        public IMongoCollection<JobSync> JobSync => database.GetCollection<JobSync>("JobSync");
        public IMongoCollection<LdapConfig> LdapConfigs => database.GetCollection<LdapConfig>("LdapConfigs");
        public IMongoCollection<License> License => database.GetCollection<License>("License");
        public IMongoCollection<Migration> Migration => database.GetCollection<Migration>("Migration");
        public IMongoCollection<Note> Notes => database.GetCollection<Note>("Notes");
        public IMongoCollection<ValraNix.API.Entities.Reporting.NumberOfCallsDone> NumberOfCallsDone => database.GetCollection<ValraNix.API.Entities.Reporting.NumberOfCallsDone>("NumberOfCallsDone");
        public IMongoCollection<Operator> Operators => database.GetCollection<Operator>("Operators");
        public IMongoCollection<valranix.Entities.Property> Property => database.GetCollection<valranix.Entities.Property>("Property");
        public IMongoCollection<ValraNix.API.Entities.Reporting.ReportCallByOperator> ReportCallByOperator => database.GetCollection<ValraNix.API.Entities.Reporting.ReportCallByOperator>("ReportCallByOperator");
        public IMongoCollection<Role> Role => database.GetCollection<Role>("Role");
        public IMongoCollection<selveDexConfigs> selveDexConfigs => database.GetCollection<selveDexConfigs>("selveDexConfigs");
        public IMongoCollection<selveDexVersion> selveDexVersion => database.GetCollection<selveDexVersion>("selveDexVersion");
        public IMongoCollection<SpeedDial> SpeedDial => database.GetCollection<SpeedDial>("SpeedDial");
        public IMongoCollection<SpeedDialDirectoryUser> SpeedDialDirectoryUser => database.GetCollection<SpeedDialDirectoryUser>("SpeedDialDirectoryUser");
        public IMongoCollection<valranix.Entities.SSO> SSOObject => database.GetCollection<valranix.Entities.SSO>("SSOObject");
        public IMongoCollection<valranix.Entities.SystemGeneralConfigurations> SystemGeneralConfigurations => database.GetCollection<valranix.Entities.SystemGeneralConfigurations>("SystemGeneralConfigurations");
        public IMongoCollection<Tenant> Tenant => database.GetCollection<Tenant>("Tenant");
        public IMongoCollection<UserPreferences> UserPreferences => database.GetCollection<UserPreferences>("UserPreferences");
        public IMongoCollection<User> Users => database.GetCollection<User>("Users");
    }
}
