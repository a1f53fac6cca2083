// Stand-in for Jotunn's ConfigurationManagerAttributes (global namespace): the tag on a setting's ConfigDescription; IsAdminOnly marks it for the server's config sync.
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
}
