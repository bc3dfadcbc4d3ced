/*
 * Adds a Step number to ICancelProcessor, identifying the disassembly stage that this processor
 * cancels.
 */
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸-取消流程处理器
    /// 
    /// 每个步骤的数据提供者 可以明确取消了多少数量
    /// </summary>
    public interface IDisassemblyCancelFlowProcessor : ICancelProcessor
    {
        int Step { get; }
    }
}
