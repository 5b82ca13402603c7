namespace ValraNix.API.Entities
{
    /// <summary>
    /// ClientUser sends the member name, so renaming a member changes what clients receive.
    /// </summary>
    public enum Authority
    {
        SuperAdmin,
        AccountAdmin,
        ConsoleAdmin
    }
}
