// Settings for the configuration manager, passed as a ConfigDescription tag; only what the mod sets.
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
