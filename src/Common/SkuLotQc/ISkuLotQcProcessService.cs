/*
 * Declares QC operations for receipts. The header search takes search parameters and an optional
 * SQL where string that defaults to null, and the detail lookup takes a receipt id. Confirm data
 * is set per QC id and SKU, and the confirm call itself takes no arguments.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.SkuLotQc
{
    public interface ISkuLotQcProcessService
    {
        /// <summary>
        /// 查主档信息
        /// </summary>
        List<ReceiptQueryDTO> GetOrderData(SearchParameters search, string sqlWhere = null);

        /// <summary>
        /// 查详细明细信息，根据收货单号
        /// </summary>
        List<SkuLotQcDetalQueryDTO> GetQcDetailedInfo(string receiptId);

        /// <summary>
        /// 质检集合设置
        /// </summary>
        void SetQcConfirmInfo(string qcId, string skuId, List<SkuLotQcConfirmDTO> QcConfirmDatas);

        /// <summary>
        /// 确认质检蚊量，解决扫描需要质检物品，或拆分数据，和当前逻辑处理
        /// </summary>
        void QcOnKeyConfirm();
    }
}
