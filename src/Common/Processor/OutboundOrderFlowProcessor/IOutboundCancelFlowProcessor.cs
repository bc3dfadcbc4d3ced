/*
 * Declares a cancel-flow step that combines IFlowProcessor and IHasRelatedData, takes shipping
 * order options through a setter and reports its own integer step.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public interface IOutboundCancelFlowProcessor : IFlowProcessor, IHasRelatedData
    {
        void SetOptions(ShippingOrderOptions options);

        int Step { get; }
    }
}
