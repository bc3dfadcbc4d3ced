/*
 * Cancels an outbound order's shipping step. Step reports OrderOptionStep.Shipping, so the base
 * class resolves the shipping processor and runs its cancel with auto-commit disabled.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.OutboundFlowProcessor;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    /// <summary>
    /// 订单任务
    /// </summary>
    public class CancelShippingFlowProcessor : OutboundCancelFlowProcessorBase
    {
        public CancelShippingFlowProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => OrderOptionStep.Shipping;
    }
}
