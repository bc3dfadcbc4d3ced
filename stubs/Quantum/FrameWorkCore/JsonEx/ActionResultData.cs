// Stand-in for the maker's framework (Quantum.FrameWorkCore.JsonEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.JsonEx
{
    public class ActionResultData<T>
    {
    }
}
