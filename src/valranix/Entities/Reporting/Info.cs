namespace valranix.Entities.Reporting
{
    /// <summary>
    /// One named figure of the server status (HealthService.statusServerMemory).
    /// </summary>
    public class Info
    {
        private string _name;
        private string _value;

        public Info(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string Name { get => _name; set => _name = value; }
        public string Value { get => _value; set => _value = value; }
    }
}
