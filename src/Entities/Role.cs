using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ValraNix.API.Entities
{
    public class Role
    {
        private string _id;
        private string _name;
        private Authority _authority;
        private List<string> _managedTenantList;

        public string Id { get => _id; set => _id = value; }
        public string Name { get => _name; set => _name = value; }

        // Stored by name: RoleModel and UserModel filter on "Authority" / "Role.Authority" with Authority.X.ToString().
        [BsonRepresentation(BsonType.String)]
        public Authority Authority { get => _authority; set => _authority = value; }

        /// <summary>
        /// Null until assigned.
        /// </summary>
        public List<string> ManagedTenantList { get => _managedTenantList; set => _managedTenantList = value; }

        // TenantModel.filterTenant compares Role.Authority with Role.AuthorityType.SuperAdministrator.
        public static class AuthorityType
        {
            /// <summary>
            /// Comparing with SuperAdministrator is the same as comparing with
            /// Authority.SuperAdmin. Because it is const, callers compile the value in.
            /// </summary>
            public const Authority SuperAdministrator = Authority.SuperAdmin;
        }
    }
}
