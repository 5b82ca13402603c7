/*
 * Holds a tenant id, a config id and the IP address string to use for them; the fields default to
 * private and take values unchecked.
 */
namespace ValraNix.API.Entities
{
	public class ValidCUCMAxlIps
	{
		string tenantid;
		string configid;
		string ipToUse;

		public string TenantId
		{
			get
			{
				return tenantid;
			}
			set
			{
				tenantid = value;
			}
		}
		public string ConfigId
		{
			get
			{
				return configid;
			}
			set
			{
				configid = value;
			}
		}
		public string IpToUse
		{
			get
			{
				return ipToUse;
			}
			set
			{
				ipToUse = value;
			}
		}

	}
}
