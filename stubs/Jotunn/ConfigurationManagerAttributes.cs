// Stand-in for the Jotunn modding library (not served here): a small working replacement, written from the mod's calls.

// Tags a setting's ConfigDescription carries (global namespace, as the mod's Settings names it
// without a using). IsAdminOnly marks a setting the server enforces.
public sealed partial class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
