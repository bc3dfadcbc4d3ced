// Stand-in for the maker's framework (Quantum.Framework), which can't be had: resolving the service registered
// under the name a KeyParameter holds.
namespace Quantum.Framework
{
    public static class KeyParameterExtensions
    {
        /// <summary>The T registered under the key's name.</summary>
        public static T Resolve<T>(this IWmsWorkContext unity, KeyParameter key)
        {
            return unity.Resolve<T>(key.Key);
        }
    }
}
