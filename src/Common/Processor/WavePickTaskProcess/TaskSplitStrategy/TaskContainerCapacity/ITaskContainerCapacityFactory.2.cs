/*
 * Creates an ITaskContainerCapacity, which sizes wave pick tasks through CalcCapacity and Refresh.
 */
namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    /// <summary>
    /// 工厂类
    /// </summary>
    public interface ITaskContainerCapacityFactory
    {
        ITaskContainerCapacity Create();
    }
}
