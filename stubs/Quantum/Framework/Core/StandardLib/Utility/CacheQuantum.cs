// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.Utility), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.Core.StandardLib.Utility
{
    public class CacheQuantum
    {
    }
}
