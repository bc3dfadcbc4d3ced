/*
 * An IFlowProcessor with an integer Step, the same kind of number the factory's CreateProcess
 * takes.
 */
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 装车单流程步骤接口
    /// </summary>
    public interface ILoadOrderFlowProcessor : IFlowProcessor
    {
        int Step { get; }
    }
}
