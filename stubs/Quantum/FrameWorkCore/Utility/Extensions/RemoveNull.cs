// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility.Extensions), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Utility.Extensions
{
    public class RemoveNull
    {
    }
}
