/*
 * QC service for SKU lots: GetOrderData queries receipts by SearchParameters with an optional SQL
 * where string, GetQcDetailedInfo reads details for one receipt ID, SetQcConfirmInfo records
 * confirm data per QC and SKU ID, and the parameterless QcOnKeyConfirm saves.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SkuLotQc
{
    public interface ISkuLotQcProcessService
    {
        /// <summary>
        /// 获取收货单据上信息
        /// </summary>
        List<ReceiptQueryDTO> GetOrderData(SearchParameters search, string sqlWhere = null);

        /// <summary>
        /// 获取上架单详细信息
        /// </summary>
        List<SkuLotQcDetalQueryDTO> GetQcDetailedInfo(string receiptId);

        /// <summary>
        /// 设置填写的信息
        /// </summary>
        void SetQcConfirmInfo(string qcId, string skuId, List<SkuLotQcConfirmDTO> QcConfirmDatas);

        /// <summary>
        /// 保存上架单
        /// </summary>
        void QcOnKeyConfirm();
    }
}
