/*
 * Cancels an outbound order's wave step. Step reports OrderOptionStep.Wave, so the base class
 * resolves the wave processor and cancels through it. The constructor also resolves a unit-of-work
 * wrapper over scmwmsContext and keeps it in a field.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Configuration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    /// <summary>
    /// 订单任务
    /// </summary>
    public class CancelWaveFlowProcessor : OutboundCancelFlowProcessorWithPackingBase
    {
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public CancelWaveFlowProcessor(IWmsWorkContext unity) : base(unity)
        {
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public override int Step => OrderOptionStep.Wave;
    }
}
