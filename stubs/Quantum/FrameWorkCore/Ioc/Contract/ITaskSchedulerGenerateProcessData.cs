// Stand-in for the maker's framework (Quantum.FrameWorkCore.Ioc.Contract), which can't be had: makes the data
// of scheduled device tasks for a warehouse.
namespace Quantum.FrameWorkCore.Ioc.Contract
{
    public interface ITaskSchedulerGenerateProcessData
    {
        /// <summary>The warehouse (WH_GID) the data is made for.</summary>
        void SetWarehouse(string whGid);
    }
}
