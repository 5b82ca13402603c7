namespace ValraNix.API.Entities
{
    public enum EventType
    {
        /// <summary>
        /// EVENT is value 0, so an unset EventType already reads as EVENT.
        /// </summary>
        EVENT
    }
}
