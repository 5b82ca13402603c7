using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// Kind of a directory source. Stored in MongoDB by name (see DirectorySource.DirectorySourceType),
    /// because the models filter the field with the names ("HL7", "CUCM", type.ToString()),
    /// and sent to clients by name as well.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DirectorySourceType
    {
        /// <summary>
        /// Names, not positions, are stored and sent, so members may be reordered, but a rename
        /// breaks existing documents.
        /// </summary>
        LDAP,
        MSSQL,
        MYSQL,
        CUCM,
        UDS,
        CSV,
        HL7
    }
}
