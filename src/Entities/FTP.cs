namespace ValraNix.API.Entities
{
    public class FTP : BaseEntity
    {
        private string _hostName;
        private string _userName;
        private string _password;
        private int _port;
        private bool _isSecure;
        private string _sshHostKeyFingerprint;
        private string _path;
        private bool _hasSchedule;

        public string HostName { get => _hostName; set => _hostName = value; }
        public string UserName { get => _userName; set => _userName = value; }
        public string Password { get => _password; set => _password = value; }
        /// <summary>
        /// An unset Port is 0; no default port is chosen here.
        /// </summary>
        public int Port { get => _port; set => _port = value; }
        public bool IsSecure { get => _isSecure; set => _isSecure = value; }
        public string SshHostKeyFingerprint { get => _sshHostKeyFingerprint; set => _sshHostKeyFingerprint = value; }
        public string Path { get => _path; set => _path = value; }
        /// <summary>
        /// FTPView has the same lower-case hasSchedule; a rename must change both.
        /// </summary>
        public bool hasSchedule { get => _hasSchedule; set => _hasSchedule = value; }
    }
}
