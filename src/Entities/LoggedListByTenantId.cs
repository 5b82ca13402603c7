/*
 * Pairs a tenant id with the list of user emails that TenantLoggedUserAmount counts as logged in
 * for that tenant.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ValraNix.API.Entities
{
    public class LoggedListByTenantId
    {
        private String _tenantId;
        private List<String> _users;

        public string TenantId { get => _tenantId; set => _tenantId = value; }
        public List<string> Users { get => _users; set => _users = value; }
    }
}
