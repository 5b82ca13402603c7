/*
 * Mirrors AvailableUpdate but holds its groups as BaseEntity objects instead of strings, so each
 * group carries its own id, name, description and tenant.
 */
using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class AvailableUpdateView : BaseEntity
    {
        private List<BaseEntity> groups;
        private string path;
        private string version;
        private DateTime publishedOn;

        public List<BaseEntity> Groups { get => groups; set => groups = value; }
        public string Path { get => path; set => path = value; }
        public string Version { get => version; set => version = value; }
        public DateTime PublishedOn { get => publishedOn; set => publishedOn = value; }
    }
}
