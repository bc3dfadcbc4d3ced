// Stand-in for the maker's framework (Quantum.FrameWorkCore.Ioc.Contract), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Ioc.Contract
{
    public interface ITaskSchedulerGenerateProcessData
    {
    }
}
