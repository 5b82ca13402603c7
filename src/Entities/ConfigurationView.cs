/*
 * Extends the base entity with a group list, a last sync time and a sync status text.
 */
using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class ConfigurationView : BaseEntity
    {
        public List<BaseEntity> Groups { get; set; }
        public DateTime LastSync { get; set; }
        public string SyncStatus { get; set; }
    }
}
