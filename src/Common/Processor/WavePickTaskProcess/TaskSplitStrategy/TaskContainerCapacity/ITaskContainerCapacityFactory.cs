/*
 * Creates an ITaskContainerCapacity from a parameterless call, so the caller passes nothing that
 * could steer which one is made.
 */
namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    public interface ITaskContainerCapacityFactory
    {
        ITaskContainerCapacity Create();
    }
}
