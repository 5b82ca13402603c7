namespace ValraNix.API.Entities
{
	public class ValidCUCMAxlIps
	{
		string tenantid;
		string configid;
		string ittouse;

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
		public string ItToUse
		{
			get
			{
				return ittouse;
			}
			set
			{
				ittouse = value;
			}
		}

	}
}
