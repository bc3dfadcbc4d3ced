/*
 * Cancels an outbound order's weight step. Step reports OrderOptionStep.Weight, so the base class
 * resolves the weight processor, and the packing base resolves the packing related data.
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
    public class CancelWeightFlowProcessor : OutboundCancelFlowProcessorWithPackingBase
    {
        public CancelWeightFlowProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => OrderOptionStep.Weight;
    }
}
