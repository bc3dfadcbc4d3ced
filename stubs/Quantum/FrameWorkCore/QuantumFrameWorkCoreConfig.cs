// Stand-in for the maker's framework (Quantum.FrameWorkCore), which can't be had: the framework's settings,
// read from the host's configuration (appsettings, environment), e.g. "ApiUrls": { "SCM.Dec": "http://..." }.
namespace Quantum.FrameWorkCore
{
    using global::Microsoft.Extensions.Configuration;

    public static class QuantumFrameWorkCoreConfig
    {
        private static IConfiguration fallback;

        /// <summary>
        /// The configuration in use: the one set here, else the host's (from the root provider), else one built
        /// from the environment variables.
        /// </summary>
        public static IConfiguration Configuration
        {
            get
            {
                var root = global::Quantum.Framework.QuantumContexts.Context.RootServiceProvider;
                var fromHost = root?.GetService(typeof(IConfiguration)) as IConfiguration;
                if (fromHost != null && fallback == null)
                    return fromHost;
                return fallback ?? (fallback = new ConfigurationBuilder().AddEnvironmentVariables().Build());
            }
            set { fallback = value; }
        }

        /// <summary>The base address of the named API (setting ApiUrls:{name}, else ApiUrl:{name}); null when not set.</summary>
        public static string GetApiUrl(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var config = Configuration;
            return config["ApiUrls:" + name] ?? config["ApiUrl:" + name];
        }
    }
}
