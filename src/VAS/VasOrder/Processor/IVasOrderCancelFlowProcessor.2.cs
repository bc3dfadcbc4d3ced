/*
 * Adds an integer Step to ICancelProcessor for vas order cancel processors.
 */
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderCancelFlowProcessor: ICancelProcessor
    {
        int Step { get; }
    }
}
