/*
 * Declares an empty service class with no members or behavior.
 */
namespace ValraNix.API.Services
{
    public class ProviderService
    {
    }
}
