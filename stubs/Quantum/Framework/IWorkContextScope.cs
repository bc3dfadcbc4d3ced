// Stand-in for the maker's framework (Quantum.Framework), which can't be had: declared from its uses in src/.
namespace Quantum.Framework
{
    public interface IWorkContextScope
    {
    }
}
