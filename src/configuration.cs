// String table: configuration.GetString(id) gives the header, feature and setting
// names that BaseController and BrandingController read.
public class configuration
{
    private const string BRANDING_FEATURE = "branding";

    /// <summary>
    /// Several ids share one string. An unknown id throws instead of returning null, so a wrong id
    /// fails at its first use.
    /// </summary>
    public static string GetString(int id)
    {
        switch (id)
        {
            case 49733: return "Authorization";
            case 49791:
            case 64343:
            case 65362:
            case 65126: return BRANDING_FEATURE;
            case 65039: return "Cannot read the branding feature of the licence";
            case 64546: return "brandingPath";
            default: throw new System.ArgumentOutOfRangeException(nameof(id), id, "No string with this id");
        }
    }
}
