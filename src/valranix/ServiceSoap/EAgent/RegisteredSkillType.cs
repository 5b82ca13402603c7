namespace valranix.ServiceSoap.EAgent
{
    /// <summary>
    /// Emergency is the only member and, being value 0, also the default.
    /// </summary>
    public enum RegisteredSkillType
    {
        Emergency
    }
}
