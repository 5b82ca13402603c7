/*
 * Adds a single version string to BaseEntity's id, name, description and tenant.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class selveDexVersion : BaseEntity
    {
        private string _version;

        public string version
        {
            get => _version;
            set => _version = value;
        }
    }
}
