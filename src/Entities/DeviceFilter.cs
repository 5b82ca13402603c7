namespace ValraNix.API.Entities
{
    /// <summary>
    /// Body of POST api/devices/search and api/devices/emergency/search: the configuration whose CUCM is asked,
    /// and the line number to look for.
    /// </summary>
    public class DeviceFilter
    {
        /// <summary>
        /// Neither field is checked here; a null or empty value reaches the controller as sent.
        /// </summary>
        private string _configurationId;
        private string _query;

        public string configurationId { get => _configurationId; set => _configurationId = value; }
        public string query { get => _query; set => _query = value; }
    }
}
