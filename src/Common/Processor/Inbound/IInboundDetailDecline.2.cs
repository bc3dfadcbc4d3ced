/*
 * Cancels unloading for receipt details. It combines inbound detail setup with the auto-commit
 * switch, takes decline options, and applies a list of declines.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 卸货入库明细取消接口
    /// </summary>
    public interface IInboundDetailDecline: IInboundDetail, ISetIsAutoCommit
    {
        /// <summary>
        /// 取消卸货
        /// </summary>
        void Decline(List<ReceiptDetailDeclineDTO> declines);

        void SetOptions(ReceiptDeclineOptions options);
    }
}
