// Stands in for the maker's licence SDK (mirovik.license.core.data) and its licence server, which are not to be
// had here. The stand-in always refuses: its responses never carry a licence.
namespace mirovik.license.core.data
{
    /// <summary>
    /// Answer of the licence server to a licence request: a status, a message and, when granted, the licence file.
    /// </summary>
    public class LicenseServerResponse
    {
        public LicenseServerResponse(LicenseStatus status, string message, byte[] licenseFile)
        {
            Status = status;
            Message = message;
            LicenseFile = licenseFile;
        }

        public LicenseStatus Status { get; }
        public string Message { get; }
        public byte[] LicenseFile { get; }
    }
}
