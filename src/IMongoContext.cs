using MongoDB.Driver;
using ValraNix.API.Entities;

namespace ValraNix.API
{
    /// <summary>
    /// Typed access to each MongoDB collection the API uses. Entity types come from
    /// ValraNix.API.Entities, from its Reporting namespace and from valranix.Entities, which
    /// differs from the first only in letter case. The qualified names pick the namespace, so
    /// shortening one can bind a same-named type from another namespace.
    /// </summary>
    public interface IMongoContext
    {
        IMongoCollection<Aspect> Aspect { get; }
        IMongoCollection<AvailableUpdate> AvailableUpdates { get; }
        IMongoCollection<BackupSchedule> BackupSchedules { get; }
        IMongoCollection<BackupTaken> BackupTaken { get; }
        IMongoCollection<ClientCompatibilityList> ClientCompatibilityList { get; }
        IMongoCollection<ClientVersion> ClientVersion { get; }
        IMongoCollection<Configuration> Configurations { get; }
        IMongoCollection<ConsoleEvent> ConsoleEvent { get; }
        IMongoCollection<ConsoleEventWeb> ConsoleEventWeb { get; }
        IMongoCollection<Device> Device { get; }
        IMongoCollection<DirectorySource> DirectorySource { get; }
        IMongoCollection<ExecutedScript> ExecutedScript { get; }
        IMongoCollection<FTP> FTP { get; }
        IMongoCollection<GenericEnvironmentConfiguration> GenericEnvironmentConfiguration { get; }
        IMongoCollection<Group> Groups { get; }
        IMongoCollection<HL7Facility> HL7Facility { get; }
        IMongoCollection<HL7FeedLog> HL7FeedLog { get; }
        IMongoCollection<HL7Patient> HL7Patient { get; }
        IMongoCollection<JobSync> JobSync { get; }
        IMongoCollection<LdapConfig> LdapConfigs { get; }
        IMongoCollection<License> License { get; }
        IMongoCollection<Migration> Migration { get; }
        IMongoCollection<Note> Notes { get; }
        /// <summary>
        /// Reporting types are written in full to select that namespace.
        /// </summary>
        IMongoCollection<ValraNix.API.Entities.Reporting.NumberOfCallsDone> NumberOfCallsDone { get; }
        IMongoCollection<Operator> Operators { get; }
        IMongoCollection<valranix.Entities.Property> Property { get; }
        IMongoCollection<ValraNix.API.Entities.Reporting.ReportCallByOperator> ReportCallByOperator { get; }
        IMongoCollection<Role> Role { get; }
        IMongoCollection<selveDexConfigs> selveDexConfigs { get; }
        IMongoCollection<selveDexVersion> selveDexVersion { get; }
        IMongoCollection<SpeedDial> SpeedDial { get; }
        IMongoCollection<SpeedDialDirectoryUser> SpeedDialDirectoryUser { get; }
        IMongoCollection<valranix.Entities.SSO> SSOObject { get; }
        IMongoCollection<valranix.Entities.SystemGeneralConfigurations> SystemGeneralConfigurations { get; }
        IMongoCollection<Tenant> Tenant { get; }
        IMongoCollection<UserPreferences> UserPreferences { get; }
        IMongoCollection<User> Users { get; }
    }
}
