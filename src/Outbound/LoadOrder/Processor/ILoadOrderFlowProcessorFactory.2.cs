/*
 * Declares a factory that creates forward or cancel load-order processors from a step number.
 */
namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    public interface ILoadOrderFlowProcessorFactory
    {
        ILoadOrderFlowProcessor CreateProcess(int step);

        ILoadOrderCancelFlowProcessor CreateCancelProcess(int step);
    }
}
