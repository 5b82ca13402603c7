namespace ValraNix.API.Entities
{
    /// <summary>
    /// MongoDB connection settings, the "MongoDB" section of config.json (ConnectionString, Database).
    /// The report services hold it as IOptions&lt;Settings&gt;.
    /// </summary>
    public class Settings
    {
        private string _connectionString;
        private string _database;

        /// <summary>
        /// Both stay null when the key is missing from the "MongoDB" section. Nothing here checks
        /// them.
        /// </summary>
        public string ConnectionString { get => _connectionString; set => _connectionString = value; }
        public string Database { get => _database; set => _database = value; }
    }
}
