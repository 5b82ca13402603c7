namespace ValraNix.API.Entities
{
    /// <summary>
    /// An entry of a configuration's emergency list (Configuration.EmergencyList), kept for the console.
    /// No server code reads an entry; its fields are a name and the number it stands for.
    /// </summary>
    public class EmergencyList
    {
        private string _name;
        private string _number;

        public string Name { get => _name; set => _name = value; }
        /// <summary>
        /// Kept as a string, so leading zeros and symbols in the number survive.
        /// </summary>
        public string Number { get => _number; set => _number = value; }
    }
}
