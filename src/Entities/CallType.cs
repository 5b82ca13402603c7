namespace ValraNix.API.Entities
{
    /// <summary>
    /// Members count from 0 in declaration order, so inserting one shifts every later value.
    /// </summary>
    public enum CallType
    {
        AllInOne,
        CALL_ENDED,
        CALL_HELD,
        CmdEndCall,
        EvtCallActive,
        EvtCallEnded,
        EvtCallHeld,
        EvtCallInvalid,
        EvtCallTransferred,
        EvtConnDisconnected,
        EvtConnEstablished,
        EvtConnRemoved,
        EvtConnTalking,
        EvtLineRinging,
        EvtTermConnSelectChanged,
        EvtTransferResult
    }
}
