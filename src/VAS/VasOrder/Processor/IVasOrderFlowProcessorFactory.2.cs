/*
 * Creates either the forward processor or the cancel processor for a vas order step number.
 */
namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderFlowProcessorFactory
    {
        IVasOrderFlowProcessor CreateProcess(int step);

        IVasOrderCancelFlowProcessor CreateCancelProcess(int step);
    }
}
