namespace ValraNix.API.Entities
{
    /// <summary>
    /// No explicit numbers, so members count from 0 and an unset value reads as Incoming.
    /// </summary>
    public enum CallDirection
    {
        Incoming,
        Outgoing,
        Missed
    }
}
