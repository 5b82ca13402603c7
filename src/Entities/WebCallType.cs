namespace ValraNix.API.Entities
{
    /// <summary>
    /// Members take the values 0 to 4 in order, so inserting one renumbers every member after it.
    /// </summary>
    public enum WebCallType
    {
        Call,
        Consult,
        Hold,
        Parked,
        Transferred
    }
}
