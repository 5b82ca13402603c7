/*
 * Holds the selveDex mail settings as plain properties over BaseEntity: server IP and port, sender
 * address, name and password.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class selveDexConfigs: BaseEntity
    {
        private string _mailServerIp;
        /// <summary>
        /// An int that is 0 when unset; the class applies no range rule to it.
        /// </summary>
        private int _mailServerPort;
        private string _mailFrom;  
        private string _mailName;
        private string _mailPassword;


        public string MailServerIp
        {
            get => _mailServerIp;
            set => _mailServerIp = value;
        }        
        public int MailServerPort
        {
            get => _mailServerPort;
            set => _mailServerPort = value;
        }        
        public string MailFrom
        {
            get => _mailFrom;
            set => _mailFrom = value;
        }        
        public string MailName
        {
            get => _mailName;
            set => _mailName = value;
        }        
        public string MailPassword
        {
            get => _mailPassword;
            set => _mailPassword = value;
        }
    }
}
