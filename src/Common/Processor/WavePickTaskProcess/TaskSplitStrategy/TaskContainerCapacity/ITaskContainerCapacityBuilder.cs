/*
 * Build receives both capacity data sources, the dimension one and the SKU-id one, and returns
 * nothing.
 */
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    public interface ITaskContainerCapacityBuilder
    {
        void Build(IDimensionDataSource dimensionDataSource, ISkuIdDataSource skuIdDataSource);
    }
}
