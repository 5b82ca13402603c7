/*
 * Declares an empty class with no members that does not implement IJob.
 */
namespace ValraNix.API.Jobs
{
    public class ReporterCallsByOperatorJob
    {
    }
}
