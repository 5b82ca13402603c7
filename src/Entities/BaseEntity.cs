/*
 * Supplies the string id, name, description and tenant id that the other entities inherit.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class BaseEntity
    {
        private string _id;
        private string _name;
        private string _description;
        private string _tenantId;

        public string Id { get => _id; set => _id = value; }
        /// <summary>
        /// Only Name is required. DataAnnotations validation rejects a null, empty or
        /// whitespace-only name, while the other fields may stay null.
        /// </summary>
        [Required]
        public string Name { get => _name; set => _name = value; }
        public string Description { get => _description; set => _description = value; }
        public string TenantId { get => _tenantId; set => _tenantId = value; }
    }
}
