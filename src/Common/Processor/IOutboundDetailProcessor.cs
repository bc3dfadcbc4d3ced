/*
 * Outbound detail step. It is initialised with shipping order data through IOutboundDetail and
 * carries a Step number, a Description and ShippingOrderOptions.
 */
using SCM.WMS7.Service.Common.Processor.Outbound;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 出库单明细业务流程处理接口，该接口需要传入一个出库单明细进行处理
    /// 主要用于需要循环处理的出库业务流程当中
    /// </summary>
    public interface IOutboundDetailProcessor : IOutboundDetail, IDetailProcessor
    {
        int Step { get; }
        void SetOptions(ShippingOrderOptions options);
        string Description { get; }
    }
}
