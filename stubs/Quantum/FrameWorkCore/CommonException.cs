// Stand-in for the maker's framework (Quantum.FrameWorkCore), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore
{
    public class CommonException : global::System.Exception
    {
    }
}
