/*
 * Cancel-flow processor for the allocate step: it inherits all behaviour from
 * OutboundCancelFlowProcessorBase and only reports OrderOptionStep.Allocate as its Step.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public class CancelAllocateFlowProcessor : OutboundCancelFlowProcessorBase
    {
        public CancelAllocateFlowProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {

        }

        public override int Step
        {
            get
            {
                return OrderOptionStep.Allocate;
            }
        }
    }
}
