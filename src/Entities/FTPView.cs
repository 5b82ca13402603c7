namespace ValraNix.API.Entities
{
    /// <summary>
    /// Carries only host, user and the schedule flag: FTP's password, port, fingerprint and path
    /// are left out.
    /// </summary>
    public class FTPView : BaseEntity
    {
        private string _hostName;
        private string _userName;
        private bool _hasSchedule;

        public string HostName { get => _hostName; set => _hostName = value; }
        public string UserName { get => _userName; set => _userName = value; }
        public bool hasSchedule { get => _hasSchedule; set => _hasSchedule = value; }
    }
}
