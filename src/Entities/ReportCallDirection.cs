namespace ValraNix.API.Entities
{
    /// <summary>
    /// INCOMING is the only member and has the value 0, so it is also the value of an unset field.
    /// </summary>
    public enum ReportCallDirection
    {
        INCOMING
    }
}
