// Stand-in for the maker's framework (Quantum.Framework.Core), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.Core
{
    public static class DateTimeEx
    {
    }
}
