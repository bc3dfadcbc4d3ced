/*
 * Declares a cancel processor for load orders that exposes an integer Step.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    public interface ILoadOrderCancelFlowProcessor: ICancelProcessor
    {
        int Step { get; }
        
    }
}
