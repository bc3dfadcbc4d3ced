/*
 * Builds the cancel processor for an outbound step code and hands each one the shared work
 * context, from which it resolves its order processor and services. Each call returns a new
 * instance with related data and options unset. Exceute reads both, so the caller must call
 * SetRelatedData and SetOptions first. Codes are checked in the order Allocate, Stockup, Pick,
 * Review, Weight, Shipping, Wave.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public class OutboundCancelFlowProcessorFactory : IOutboundCancelFlowProcessorFactory
    {
        private IWmsWorkContext iocContainer;

        public OutboundCancelFlowProcessorFactory(IWmsWorkContext iocContainer)
        {
            this.iocContainer = iocContainer;
        }

        /// <summary>
        /// The cancel processor of the outbound step (OrderOptionStep); null for a step that has
        /// none.
        /// </summary>
        public IOutboundCancelFlowProcessor Create(int step)
        {
            // Compared in turn rather than switched on: some steps share a code.
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Allocate)
                return new CancelAllocateFlowProcessor(iocContainer);
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Stockup)
                return new CancelStockupFlowProcessor(iocContainer);
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Pick)
                return new CancelPickFlowProcessor(iocContainer);
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Review)
                return new CancelReviewFlowProcessor(iocContainer);
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Weight)
                return new CancelWeightFlowProcessor(iocContainer);
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Shipping)
                return new CancelShippingFlowProcessor(iocContainer);
            if (step == SCM.WMS7.DTO.Enum.OrderOptionStep.Wave)
                return new CancelWaveFlowProcessor(iocContainer);
            // An unknown code returns null instead of throwing, so callers must check the result.
            return null;
        }
    }
}
