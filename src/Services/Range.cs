namespace ValraNix.API.Services
{
    /// <summary>
    /// Member order sets the values 0 to 3, so reordering changes any stored number.
    /// </summary>
    public enum Range
    {
        Last24Hours,
        Last30Days,
        Last4Weeks,
        Last3Month
    }
}
