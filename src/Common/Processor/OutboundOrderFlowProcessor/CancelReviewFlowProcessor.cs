/*
 * Cancels an outbound order's review step. Step reports OrderOptionStep.Review, so the base class
 * resolves the review processor, and the packing base resolves the packing related data.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    /// <summary>
    /// 订单任务
    /// </summary>
    public class CancelReviewFlowProcessor : OutboundCancelFlowProcessorWithPackingBase
    {
        public CancelReviewFlowProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => OrderOptionStep.Review;
    }
}
