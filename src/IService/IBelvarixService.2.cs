using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Belvarix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IBelvarixService
    {
        /// <summary>
        /// 获取商品、批次对应的箱数
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns>List<LpnCaseRecevingDTO></returns>
        List<LpnCaseRecevingDTO> GetSkuLotAndPackCount(string receiptId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 检查扫描的箱子是否重复扫描
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        string CheckReceiveCase(string caseId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// receivingQty is decimal. The result comes back as a string.
        /// </summary>
        string LpnCaseRecevingCheck(string receiptId, string skuId, decimal receivingQty);
#endif

        /// <summary>
        /// 箱子收货
        /// </summary>
        /// <param name="receiptId">收货单ID</param>
        /// <param name="lpnId">LPNID</param>
        /// <param name="caseNo">箱号</param>
        /// <param name="skuId">规格商品ID</param>
        /// <param name="receivingQty">收货数量</param>
        /// <param name="lot">批属性</param>
        /// <returns>箱号</returns>
        string LpnCaseReceving(string receiptId, string lpnId, string caseNo, string skuId, decimal receivingQty, LotAttributeDTO lot);

        /// <summary>
        /// 获取质检信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        List<GalvenexQcQueryDTO> GetGalvenexQcQueryData(string receiptId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// lineId is decimal, not string.
        /// </summary>
        void CreateReceiptQcAndConfirmQc(string receiptId, decimal lineId,  QcDetailQueryDTO qcDetail, QcDetailHistoryQueryDTO qcDetailHistory);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// （由于原来的LC_StockupPick方法SKU的变量都写死了，所有重新写了该方法）
        /// 整箱拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="loc"></param>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        /// <param name="caseId"></param>
        /// <param name="toCaseId"></param>
        /// <param name="skuId"></param>
        /// <param name="pickedQty"></param>
        void LpnCaseStockupPick(string shippingOrderId, string loc, string lpnId, string toLpnId, string caseId, string toCaseId, string skuId, decimal pickedQty);
#endif

        /// <summary>
        /// weight arrives as a string, and the result is a Tuple&lt;string, object&gt;.
        /// </summary>
        Tuple<string, object> WCSWeight(string name, string provider, string lotNO, string weight);

        /// <summary>
        /// Takes the same SearchParameters type as SearchReceiptDetailDatas below.
        /// </summary>
        List<VReceiptListQueryDTO> SearchReceiptDatas(SearchParameters Search);
        List<VReceiptDetailsQueryDTO> SearchReceiptDetailDatas(SearchParameters Search);
    }
}
