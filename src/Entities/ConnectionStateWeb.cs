namespace ValraNix.API.Entities
{
    // Numbered from 1 so that a web event stored without a state (0) is counted as none of them.
    public enum ConnectionStateWeb
    {
        /// <summary>
        /// Stored web events hold these numbers; renumbering changes how old events read.
        /// </summary>
        ConnectionState_Held = 1,
        ConnectionState_Parked = 2,
        ConnectionState_Partially_Connected = 3,
        ConnectionState_Transferred = 4
    }
}
