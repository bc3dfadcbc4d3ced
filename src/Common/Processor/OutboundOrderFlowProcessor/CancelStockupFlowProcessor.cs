/*
 * Cancels an outbound order's stock-up step. Step reports OrderOptionStep.Stockup, so the base
 * class resolves the stock-up processor and hands it the order's stock-up rows.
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
    public class CancelStockupFlowProcessor : OutboundCancelFlowProcessorBase
    {
        public CancelStockupFlowProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => OrderOptionStep.Stockup;
    }
}
