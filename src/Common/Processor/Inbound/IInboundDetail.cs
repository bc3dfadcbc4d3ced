/*
 * Selects the inbound detail to work on, either by receipt id and line id or by a receipt_detail.
 */
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 入库单明细接口，通入库单明细Id或者明细参数来设置操作的明细数据
    /// </summary>
    public interface IInboundDetail
    {
        void Init(string receiptId, decimal lineId);

        void Init(receipt_detail detail);
    }
}
