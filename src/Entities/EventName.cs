namespace ValraNix.API.Entities
{
    /// <summary>
    /// Has no string converter, so by default it is serialized by position; add new members at the
    /// end.
    /// </summary>
    public enum EventName
    {
        LOGIN,
        LOGOUT,
        BUTTON_PRESS,
        END
    }
}
