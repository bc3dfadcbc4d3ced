/*
 * Adds an integer Step to IFlowProcessor for vas order processors.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderFlowProcessor: IFlowProcessor
    {
        int Step { get; }
    }
}
