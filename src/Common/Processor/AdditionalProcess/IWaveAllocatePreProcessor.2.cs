/*
 * Processes order allocate results for wave allocation, reports through IsAllocatedOver whether
 * allocation is over, and gives a reason string.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 波次分配数据预处理接口，实现此接口需要处理分配商品数量一致的情况
    /// </summary>
    public interface IWaveAllocatePreProcessor : IDataProcessor<OrderAllocateResult>
    {
        bool IsAllocatedOver { get; }

        string GetAllocateOverReason();
    }

}
