namespace AXLAPI
{
    /// <summary>
    /// A phone as CUCM.GetInfoForDevices asks for it (by name) and fills it (description, extension, IP address).
    /// </summary>
    public class Phone
    {
        public string name;
        public string description;
        public string extension;
        public string ip;

        public Phone(string name)
        {
            this.name = name;
        }
    }
}
