// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.InternalIOC), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    public class ParmsWrapper<T>
    {
    }
}
