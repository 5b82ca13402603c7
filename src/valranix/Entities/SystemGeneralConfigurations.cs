/*
 * Holds two integer settings on top of BaseEntity; both default to 0, and nothing here enforces a
 * range.
 */
using ValraNix.API.Entities;

namespace valranix.Entities
{
    public class SystemGeneralConfigurations : BaseEntity
    {
        private int _daysToKeepEvents;
        private int _environmentSize;

        public int daysToKeepEvents { get => _daysToKeepEvents; set => _daysToKeepEvents = value; }
        public int environmentSize { get => _environmentSize; set => _environmentSize = value; }
    }
}
