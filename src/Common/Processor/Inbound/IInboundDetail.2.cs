/*
 * Inbound detail set up from either a receipt id with a line id, or a loaded receipt_detail.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 入库明细接口
    /// </summary>
    public interface IInboundDetail
    {
        void Init(string receiptId, decimal lineId);

        void Init(receipt_detail detail);
    }
}
