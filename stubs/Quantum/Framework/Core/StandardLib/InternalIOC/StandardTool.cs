// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.InternalIOC), which can't be had:
// access to the application's settings (section AppSettings, else the top level of the configuration).
namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    public class StandardTool
    {
        /// <summary>The setting AppSettings:{key}, else {key}; null when not set.</summary>
        public string this[string key] => GetAppSetting(key);

        /// <summary>The setting AppSettings:{key}, else {key}; null when not set.</summary>
        public string GetAppSetting(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            var config = global::Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.Configuration;
            return config["AppSettings:" + key] ?? config[key];
        }
    }
}
