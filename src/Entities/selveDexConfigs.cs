using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class selveDexConfigs: BaseEntity
    {
        private string acoonfigsmailServerIp;
        private int acoonfigsmailServerPort;
        private string acoonfigsmailFrom;  
        private string acoonfigsmailName;
        private string acoonfigsmailPassword;


        public string MailServerIp
        {
            get => acoonfigsmailServerIp;
            set => acoonfigsmailServerIp = value;
        }        
        public int MailServerPort
        {
            get => acoonfigsmailServerPort;
            set => acoonfigsmailServerPort = value;
        }        
        public string MailFrom
        {
            get => acoonfigsmailFrom;
            set => acoonfigsmailFrom = value;
        }        
        public string MailName
        {
            get => acoonfigsmailName;
            set => acoonfigsmailName = value;
        }        
        public string MailPassword
        {
            get => acoonfigsmailPassword;
            set => acoonfigsmailPassword = value;
        }
    }
}
