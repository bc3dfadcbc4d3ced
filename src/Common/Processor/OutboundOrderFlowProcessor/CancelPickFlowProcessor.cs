/*
 * Cancels an outbound order's pick step. Step reports OrderOptionStep.Pick, so the base class
 * resolves the pick processor and hands it the picked rows.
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
    public class CancelPickFlowProcessor : OutboundCancelFlowProcessorBase
    {
        public CancelPickFlowProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => OrderOptionStep.Pick;
    }
}
