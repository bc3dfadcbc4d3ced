// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the key of a named registration,
// passed to a work context to check for or resolve the service registered under that name.
namespace Quantum.Framework
{
    public class KeyParameter
    {
        public KeyParameter(string key)
        {
            Key = key;
        }

        /// <summary>The name the service is registered under.</summary>
        public string Key { get; }
    }
}
