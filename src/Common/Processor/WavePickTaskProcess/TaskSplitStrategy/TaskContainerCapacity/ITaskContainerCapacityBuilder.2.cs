/*
 * Builds task container capacity from two sources, one dimension-based and one Sku id-based.
 */
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    /// <summary>
    /// 订单任务容器容量构建
    /// </summary>
    public interface ITaskContainerCapacityBuilder
    {
        /// <summary>
        /// Both data sources are passed together in a single call.
        /// </summary>
        void Build(IDimensionDataSource dimensionDataSource, ISkuIdDataSource skuIdDataSource);
    }
}
