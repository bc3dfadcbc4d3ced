/*
 * Returns the forward or the cancel processor for a step number; the two kinds come from separate
 * methods.
 */
namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 装车单流程步骤处理工厂
    /// </summary>
    public interface ILoadOrderFlowProcessorFactory
    {
        ILoadOrderFlowProcessor CreateProcess(int step);

        ILoadOrderCancelFlowProcessor CreateCancelProcess(int step);
    }
}
