using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// CUCM connection data of one configuration with its groups, for the sync engine
    /// (GET api/providersforsync[/{groupId}]). Passwords are sent as stored (encrypted).
    /// </summary>
    public class ProviderForSync
    {
        /// <summary>
        /// The configuration's id, not a group's. The group ids are in Groups.
        /// </summary>
        private string _id;
        /// <summary>
        /// The same connection fields as Provider, but for a whole configuration. It has three
        /// fixed JTAPI slots, and unset ones stay null.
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
        /// <summary>
        /// Null until assigned.
        /// </summary>
        private List<GroupForSync> _groups;

        /// <summary>The configuration's id.</summary>
        public string Id { get => _id; set => _id = value; }
        public string JtapiUrl1 { get => _jtapiUrl1; set => _jtapiUrl1 = value; }
        public string JtapiUrl2 { get => _jtapiUrl2; set => _jtapiUrl2 = value; }
        public string JtapiUrl3 { get => _jtapiUrl3; set => _jtapiUrl3 = value; }
        public string JtapiUserName { get => _jtapiUserName; set => _jtapiUserName = value; }
        public string JtapiPassword { get => _jtapiPassword; set => _jtapiPassword = value; }
        public string AxlUrl { get => _axlUrl; set => _axlUrl = value; }
        public string AxlUserName { get => _axlUserName; set => _axlUserName = value; }
        public string AxlPassword { get => _axlPassword; set => _axlPassword = value; }
        public string AxlVersion { get => _axlVersion; set => _axlVersion = value; }
        public List<GroupForSync> Groups { get => _groups; set => _groups = value; }
    }
}
