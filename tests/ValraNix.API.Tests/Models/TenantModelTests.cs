using System.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Xunit;

namespace ValraNix.API.Tests.Models
{
    public class TenantModelTests
    {
        [Fact]
        public void GetTenantsPagesAndMarksTenantsWithInfoTied()
        {
            var tenants = TenantModel.GetInstance();
            // The count of tenants left by other tests is taken first so that the totals below are
            // relative to it.
            int before = tenants.GetTenants(0, 1000).TotalItems;
            Tenant tied = tenants.AddTenant(new Tenant { Name = "Tied" });
            Tenant free = tenants.AddTenant(new Tenant { Name = "Free" });
            LdapConfigModel.GetInstance().AddLdapConfig(new LdapConfig { Name = "corp" }, tied.Id);

            Page<Tenant> all = tenants.GetTenants(0, before + 2);
            // The first argument skips that many tenants. With before = 3 there are 5 tenants, and
            // skipping 4 leaves only the last one.
            Page<Tenant> last = tenants.GetTenants(before + 1, 5);

            Assert.Equal(before + 2, all.TotalItems);
            Assert.Single(last.Items);
            // An LDAP config for a tenant sets its HasInfoTied.
            Assert.True(all.Items.Single(t => t.Id == tied.Id).HasInfoTied);
            Assert.False(all.Items.Single(t => t.Id == free.Id).HasInfoTied);
        }
    }
}
