/*
 * Records a ValraNix version string, a flag and a list of client version strings, all as unchecked
 * auto-style properties over BaseEntity.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class ClientCompatibilityList : BaseEntity
    {
        private string _valraNixVersion;
        private bool _wasUpdated;
        private List<string> _clientVersionList;

        public string ValraNixVersion
        {
            get => _valraNixVersion;
            set => _valraNixVersion = value;
        }

        /// <summary>
        /// Starts false, the default for bool, until a caller sets it.
        /// </summary>
        public bool WasUpdated
        {
            get => _wasUpdated;
            set => _wasUpdated = value;
        }

        /// <summary>
        /// Null until assigned, and shared by reference with whoever set it.
        /// </summary>
        public List<string> ClientVersionList
        {
            get => _clientVersionList;
            set => _clientVersionList = value;
        }
    }
}
