using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-[备货|备货确认|拣货|核销] 处理器
    ///
    /// 每个步骤的数据提供者 是确定了数量的
    /// </summary>
    public interface IVasOrderFlowProcessor : IFlowProcessor
    {
        /// <summary>
        /// This is the flow step this processor runs, matched by the factory's step argument.
        /// </summary>
        int Step { get; }
    }
}
