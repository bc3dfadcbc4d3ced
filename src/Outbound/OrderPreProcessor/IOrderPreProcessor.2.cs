using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.OrderPreProcessor
{
    /// <summary>
    /// 出库单预处理器接口
    /// </summary>
    public interface IOrderPreProcessor
    {
        /// <summary>
        /// 初始化预处理器
        /// </summary>
        void Init(string orderId);

        /// <summary>
        /// 设置运行上下文
        /// </summary>
        void SetIWmsWorkContext(IWmsWorkContext iocContext);

        /// <summary>
        /// 允许多线程执行
        /// </summary>
        bool IsAllowThread { get; }

        /// <summary>
        /// 预处理
        /// </summary>
        void Process();
    }
}
