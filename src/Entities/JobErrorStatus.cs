namespace ValraNix.API.Entities
{
    /// <summary>
    /// States of a job run. Member order fixes their int values, 0 to 3.
    /// </summary>
    public enum JobErrorStatus
    {
        PENDING_EXECUTION,
        RESCHEDULED_PENDING_EXECUTION,
        SUCCESSFULLY_EXECUTED,
        FAIL_EXECUTED
    }
}
