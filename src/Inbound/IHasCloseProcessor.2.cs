using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 有关闭业务的服务接口
    /// 写此接口是因为
    /// ******Service->CancelReceiving->CloseDetail 死循环
    ///
    /// 暂时保留并兼容老代码不动逻辑
    /// </summary>
    public interface IHasCloseProcessor
    {
        /// <summary>
        /// Read-only; the implementer supplies the close processor.
        /// </summary>
        ReceiptCloseProcessor CloseProcessor { get; }
    }
}
