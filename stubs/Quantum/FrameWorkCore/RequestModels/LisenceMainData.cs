// Stand-in for the maker's framework (Quantum.FrameWorkCore.RequestModels), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.RequestModels
{
    public class LisenceMainData
    {
    }
}
