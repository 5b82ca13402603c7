/*
 * Closes the generic ResponseData over AvailableUpdate and adds no members of its own.
 */
namespace ValraNix.API.Entities
{
    public class AvailableUpdatesResponse : ResponseData<AvailableUpdate>
    {
    }
}
