using System.ComponentModel;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Verdict of the licence server on the licensed configuration (LicenseService.LicenseCheckCodeRetrieveByServer).
    /// SUCCESS is not the default value, so an unset state never counts as licensed.
    /// </summary>
    public enum LicenseCheckStates
    {
        [Description("The licensed configuration is accepted")]
        SUCCESS = 1,

        [Description("The number of customers is not covered by a valid licence")]
        ERR_TOTAL_CUSTOMERS = 2,

        [Description("The licensed number of tenant credits has been reached")]
        ERR_TENANT_REACHED = 3
    }
}
