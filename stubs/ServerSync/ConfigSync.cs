// Stand-in for ServerSync's ConfigSync, server side only (host stand-in, not ServerSync's code).

namespace ServerSync
{
    public class ConfigSync
    {

        public ConfigSync(string name) { }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
    }
}
