/*
 * Holds two tenant values, TenantAllowed and TenantCreated, as plain strings; nothing here parses
 * or compares them.
 */
using System;

namespace ValraNix.API.Entities
{
    public class TenantLicensed
    {
        private String _TenantAllowed;
        private String _TenantCreated;

        public string TenantAllowed { get => _TenantAllowed; set => _TenantAllowed = value; }
        public string TenantCreated { get => _TenantCreated; set => _TenantCreated = value; }
    }
}
