/*
 * Describes a login token for XML serialization: four properties are mapped to short element
 * names, and the other two are serialized under their own names.
 */
using System;
using System.Xml.Serialization;

namespace ValraNix.API.Entities
{
    public class Token
    {
        private string _loginId;
        private string _userName;
        private string _userIp;
        private DateTime _timeStamp;
        private string _tenantId;
        private string _password;

        /// <summary>
        /// Sets TimeStamp to local machine time on creation; XmlSerializer deserialization then
        /// overwrites it from the t element when that element is present.
        /// </summary>
        public Token()
        {
            TimeStamp = System.DateTime.Now;
        }
        [System.Xml.Serialization.XmlElement(ElementName = "l")]
        public string LoginId { get => _loginId; set => _loginId = value; }
        [System.Xml.Serialization.XmlElement(ElementName = "un")]
        public string UserName { get => _userName; set => _userName = value; }
        [System.Xml.Serialization.XmlElement(ElementName = "u")]
        public string UserIp { get => _userIp; set => _userIp = value; }
        [System.Xml.Serialization.XmlElement(ElementName = "t")]
        public DateTime TimeStamp { get => _timeStamp; set => _timeStamp = value; }
        /// <summary>
        /// With no XmlElement attribute, these serialize as TenantId and Password.
        /// </summary>
        public string TenantId { get => _tenantId; set => _tenantId = value; }
        public string Password { get => _password; set => _password = value; }
    }
}
