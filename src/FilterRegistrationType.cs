namespace ISAConfiguration
{
    /// <summary>
    /// Stored by Settings as its integer value; NotRegistered is 0, the default that a first run
    /// writes. The others follow the dialog's radio buttons.
    /// </summary>
    public enum FilterRegistrationType
    {
        NotRegistered = 0,
        Single,
        ConfigurationStore,
        ArrayMember,
        ConfigAndArray
    }
}
