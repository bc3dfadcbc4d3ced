// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.ObjectEx), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.Core.StandardLib.ObjectEx
{
    public class HeaderValue
    {
    }
}
