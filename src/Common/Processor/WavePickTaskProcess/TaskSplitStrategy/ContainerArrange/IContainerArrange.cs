/*
 * Models filling one container: Init takes a ContainerSetting, while CanPutin, GetMaxPutinQty and
 * Putin each take a ContainerCapacity, and the empty-container flag is read-only.
 */
namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange
{
    public interface IContainerArrange
    {
        /// <summary>
        /// true,空箱
        /// </summary>
        bool IsEmptyContainer { get; }

        void Init(ContainerSetting containerSetting);
        bool CanPutin(ContainerCapacity capacity);
        decimal GetMaxPutinQty(ContainerCapacity capacity);
        void Putin(ContainerCapacity capacity);
    }
}
