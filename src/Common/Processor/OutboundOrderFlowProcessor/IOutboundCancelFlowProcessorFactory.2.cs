/*
 * Creates the cancel flow processor for a given integer step.
 */
namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    /// <summary>
    /// 取消流程实例工厂
    /// </summary>
    public interface IOutboundCancelFlowProcessorFactory
    {
        IOutboundCancelFlowProcessor Create(int step);
    }
}
