// Stands in for the maker's licence SDK (mirovik.license.core.data) and its licence server, which are not to be
// had here. The stand-in always refuses: every request sent with this type fails.
namespace mirovik.license.core.data
{
    /// <summary>
    /// What a volume or trial licence request sends to the licence server: the machine it is for and its purchaser.
    /// </summary>
    public class LicenseServerRequest
    {
        public string VolumeLicenseKey { get; set; }
        public string HardwareId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Organization { get; set; }
    }
}
