/*
 * Builds VAS order forward and cancel processors, each selected by an integer step.
 */
namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderFlowProcessorFactory
    {
        IVasOrderFlowProcessor CreateProcess(int step);

        IVasOrderCancelFlowProcessor CreateCancelProcess(int step);
    }
}
