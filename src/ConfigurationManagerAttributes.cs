// Tags a setting for config managers and for the framework's config sync; passed as a ConfigDescription tag.
// IsAdminOnly: only the server's admin may change it, and clients take the server's value.
namespace AlviLin
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
