/*
 * An ICancelProcessor with an integer Step, the same kind of number the factory's
 * CreateCancelProcess takes.
 */
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 装车单取消流程步骤接口
    /// </summary>
    public interface ILoadOrderCancelFlowProcessor : ICancelProcessor
    {
        int Step { get; }
    }
}
