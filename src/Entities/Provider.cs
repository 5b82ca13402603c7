using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// CUCM connection data of one group for the console (GET api/providers, api/provider/{groupId}):
    /// JTAPI servers and application user, the AXL server that answered and the AXL user.
    /// Passwords are sent as stored (encrypted).
    /// </summary>
    public class Provider
    {
        /// <summary>
        /// Three fixed slots for JTAPI servers instead of a list. A slot left unset stays null.
        /// </summary>
        private string _jtapiUrl1;
        private string _jtapiUrl2;
        private string _jtapiUrl3;
        private string _jtapiUserName;
        private string _jtapiPassword;
        private string _axlUrl;
        private string _axlUserName;
        private string _axlPassword;
        private string _axlVersion;
        private string _name;
        private string _groupId;
        /// <summary>
        /// Rules is typed IList and DSTypeId is List. Both stay null until assigned.
        /// </summary>
        private IList<DialDirRule> _rules;
        private List<DuplaDirectoryTypeId> _dsTypeId;

        public string JtapiUrl1 { get => _jtapiUrl1; set => _jtapiUrl1 = value; }
        public string JtapiUrl2 { get => _jtapiUrl2; set => _jtapiUrl2 = value; }
        public string JtapiUrl3 { get => _jtapiUrl3; set => _jtapiUrl3 = value; }
        public string JtapiUserName { get => _jtapiUserName; set => _jtapiUserName = value; }
        public string JtapiPassword { get => _jtapiPassword; set => _jtapiPassword = value; }
        public string AxlUrl { get => _axlUrl; set => _axlUrl = value; }
        public string AxlUserName { get => _axlUserName; set => _axlUserName = value; }
        public string AxlPassword { get => _axlPassword; set => _axlPassword = value; }
        /// <summary>
        /// Text, handed on as stored. Nothing here checks its form.
        /// </summary>
        public string AxlVersion { get => _axlVersion; set => _axlVersion = value; }

        /// <summary>The group's name.</summary>
        public string Name { get => _name; set => _name = value; }
        public string GroupId { get => _groupId; set => _groupId = value; }

        /// <summary>The group's directory lookup rules.</summary>
        public IList<DialDirRule> Rules { get => _rules; set => _rules = value; }
        public List<DuplaDirectoryTypeId> DSTypeId { get => _dsTypeId; set => _dsTypeId = value; }
    }
}
