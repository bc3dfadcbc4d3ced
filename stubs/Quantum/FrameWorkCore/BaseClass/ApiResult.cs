// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.BaseClass
{
    public class ApiResult<T>
    {
    }
}
