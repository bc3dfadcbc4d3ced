/*
 * Splits an outbound detail, returning a decimal and exposing whether splitting is complete.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// 出库单明细流程拆分流程处理接口
    /// </summary>
    public interface IOutboundDetailSplit : IOutboundDetail
    {
        void SetResetSyncOrder();

        decimal Split();

        bool IsCompleted { get; }
    }
}
