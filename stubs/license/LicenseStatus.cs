// Stands in for the maker's licence SDK (mirovik.license.core.data) and its licence server, which are not to be
// had here. The stand-in always refuses: no status it gives is ever Success or VALID.
using System.ComponentModel;

namespace mirovik.license.core.data
{
    /// <summary>
    /// Outcome of a licence check, an import or a request to the licence server.
    /// The refusal comes first so that an unset value never counts as licensed.
    /// </summary>
    public enum LicenseStatus
    {
        [Description("No valid licence is installed on this server")]
        NOT_LICENSED = 0,

        [Description("The licence file could not be found or read")]
        LICENSE_FILE_NOT_FOUND = 1,

        [Description("The licence is valid")]
        Success = 2,

        [Description("The licence is valid")]
        VALID = 3
    }
}
