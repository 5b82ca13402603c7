using MongoDB.Driver;
using ValraNix.API;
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
            var db = new MongoContext();
            db.Tenant.DeleteMany(t => true);
            db.LdapConfigs.DeleteMany(l => true);
            var tenants = TenantModel.GetInstance();
            Tenant tied = tenants.AddTenant(new Tenant { Name = "Tied" });
            tenants.AddTenant(new Tenant { Name = "Free" });
            tenants.AddTenant(new Tenant { Name = "Third" });
            LdapConfigModel.GetInstance().AddLdapConfig(new LdapConfig { Name = "corp" }, tied.Id);

            Page<Tenant> first = tenants.GetTenants(0, 2);
            Page<Tenant> second = tenants.GetTenants(2, 2);

            Assert.Equal(3, first.TotalItems);
            Assert.Equal(2, first.Items.Count);
            Assert.Single(second.Items);
            Assert.True(first.Items.Find(t => t.Id == tied.Id).HasInfoTied);
            Assert.False(first.Items.Find(t => t.Id != tied.Id).HasInfoTied);
        }
    }
}
