namespace ValraNix.API.Entities
{
    // Numbered from 1 so that an event stored without a status (0) matches none of the
    // Constants.CALL_STATUS_* filters of ReportServiceBase.
    public enum CallStatus
    {
        /// <summary>
        /// Stored events keep these numbers, so changing one changes what old events read as.
        /// </summary>
        INCOMING_CALL_INIT = 1,
        CALL_BY_OPERATOR = 2,
        INCOMING_CALL_ANSWERED_FROM_OTHER = 3,
        INCOMING_CALL_RING_FROM_OTHER = 4,
        INCOMING_CALL_RING_FROM_CLIENT = 5,
        INCOMING_CALL_CLOSED = 6
    }
}
