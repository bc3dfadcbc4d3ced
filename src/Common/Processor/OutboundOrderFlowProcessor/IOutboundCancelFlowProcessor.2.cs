/*
 * Cancellation flow step for outbound orders. It combines the flow, processor and related-data
 * contracts with options and an integer step.
 */
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    /// <summary>
    /// 出库单取消流程接口
    /// </summary>
    public interface IOutboundCancelFlowProcessor : IFlowProcessor, IProcessor, IHasRelatedData
    {
        void SetOptions(ShippingOrderOptions options);

        /// <summary>
        /// 步骤
        /// </summary>
        int Step { get; }
    }
}
