using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// A group of a CUCM configuration, as sent to the sync engine inside ProviderForSync.
    /// </summary>
    public class GroupForSync
    {
        /// <summary>
        /// Only id, name, rules and sources are sent; the other Group settings stay out of the sync
        /// payload.
        /// </summary>
        private string _id;
        private string _name;
        private IList<DialDirRule> _rules;
        private List<DuplaDirectoryTypeId> _dsTypeId;

        public string Id { get => _id; set => _id = value; }
        public string Name { get => _name; set => _name = value; }

        /// <summary>The group's directory lookup rules.</summary>
        public IList<DialDirRule> Rules { get => _rules; set => _rules = value; }
        public List<DuplaDirectoryTypeId> DSTypeId { get => _dsTypeId; set => _dsTypeId = value; }
    }
}
