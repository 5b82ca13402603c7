namespace ValraNix.API.Entities
{
    // Numbered from 1 so that a web event stored without a direction (0) is neither incoming nor outgoing.
    public enum ConnectionDirection
    {
        /// <summary>
        /// Stored web events hold these numbers, so keep them fixed.
        /// </summary>
        INCOMING = 1,
        OUTGOING = 2,
        INTERNAL = 3
    }
}
