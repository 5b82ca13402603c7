namespace ValraNix.API.Entities
{
    /// <summary>
    /// ExecuteFile is 0, the value of an unset JobSync.jobType.
    /// </summary>
    public enum JobType
    {
        ExecuteFile,
        RestartTomcat
    }
}
