/*
 * Inbound detail step. It is initialised with one receipt detail through IInboundDetail and
 * carries a Step number, a Description and ReceiptOptions.
 */
using SCM.WMS7.Service.Common.Processor.Inbound;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 入库单明细业务流程处理接口，该接口需要传入一个入库单明细进行处理
    /// 主要用于需要循环处理的入库业务流程当中
    /// </summary>
    public interface IInboundDetailProcessor : IInboundDetail, IDetailProcessor
    {
        int Step { get; }
        void SetOptions(ReceiptOptions options);
        string Description { get; }
    }
}
