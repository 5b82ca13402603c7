/*
 * Describes a published update by its path, version string, target groups as plain strings and
 * publish time, on top of BaseEntity's fields.
 */
using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class AvailableUpdate : BaseEntity
    {
        private string path;
        private string version;
        private List<string> groups;
        private DateTime publishedOn;

        public string Path { get => path; set => path = value; }
        public string Version { get => version; set => version = value; }
        public List<string> Groups { get => groups; set => groups = value; }
        public DateTime PublishedOn { get => publishedOn; set => publishedOn = value; }
    }
}
