// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class TaskContext
    {
    }
}
