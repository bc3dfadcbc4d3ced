// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility): the running service's environment.
using System.Reflection;

namespace Quantum.FrameWorkCore.Utility
{
    public static class ServiceEnvironment
    {
        /// <summary>The version of the program that runs: the entry assembly's informational or file version.</summary>
        public static string GetVersionString()
        {
            var asm = Assembly.GetEntryAssembly() ?? typeof(ServiceEnvironment).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return info ?? asm.GetName().Version?.ToString();
        }
    }
}
