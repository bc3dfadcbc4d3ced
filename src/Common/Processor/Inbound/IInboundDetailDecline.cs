/*
 * Rejection of receipt detail lines. It combines detail selection, decline options, an auto-commit
 * switch and a list of decline DTOs.
 */
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 入库明细拒收流程接口
    /// </summary>
    public interface IInboundDetailDecline : IInboundDetail, ISetIsAutoCommit
    {
        void Decline(List<ReceiptDetailDeclineDTO> declines);

        void SetOptions(ReceiptDeclineOptions options);
    }
}
