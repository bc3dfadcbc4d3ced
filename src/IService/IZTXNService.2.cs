using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Quantities are decimal, so fractional units pass through unchanged. IsAutoBJ on
    /// ReceiptConfirmPost is a string rather than a bool, so the values it accepts are set by the
    /// implementation. minReceiptStatus on GetReceiptQueryDTOList is a plain int with no range
    /// given here.
    /// </summary>
    public interface IZTXNService
    {
        /// <summary>
        /// 配货并拣货(By Par-料号)
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="AllQty"></param>
        /// <param name="skuID"></param>
        /// <param name="lots"></param>
        /// <param name="loc"></param>
        /// <returns></returns>

        List<SyncResult> AllcationAndPickByOrderID(string shippingOrderID, decimal AllQty, string skuID, List<string> lots, string loc);
        /// <summary>
        /// 收货单审核
        /// </summary>
        /// <param name="receiptId"></param>
        void ReceiptConfirmPost(string receiptId, string IsAutoBJ);

        /// <summary>
        /// 查詢入庫單明細
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        object GetReceiptDetailQueryDTO(string skuId, string receiptId);

        /// <summary>
        /// 获取入库单汇总信息
        /// </summary>
        /// <param name="search"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        List<ReceiptQueryDTO> GetReceiptQueryDTOList(SearchParameters search, List<string> skuIds, int minReceiptStatus);

        /// <summary>
        /// 收货接口业务逻辑
        /// </summary>
        /// <returns></returns>
        bool Receiving(string receiptId, string skuId, string lpnId, string loc, LotAttributeDTO skuLot, ReceivingSkuDTO receivingSku,decimal qty);

        /// <summary>
        /// 关闭收货单
        /// </summary>
        /// <returns></returns>
        string CloseReceiptByReceiptIdAndSkuId(string receiptId, string skuId);
        /// <summary>
        /// 批量收货
        /// </summary>
        string BatchReceving(string asnid, List<ReceiptDetailHistoryEditDTO> hislist, RoleManage.DTO.WHConfigQueryDTO wh,string externalid);




        /// <summary>
        /// 出库收费
        /// </summary>
        /// <param name="orderID"></param>
        void OutBoundChargeAgainst(string orderID);

        /// <summary>
        /// 取消签收
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="historyIds"></param>
        void CancelReceiving(string receiptId, List<string> historyIds);

        /// <summary>
        /// This is the PC-side counterpart of ReceiptConfirmPost. It takes a history id instead of
        /// the IsAutoBJ flag. The parameter is spelled hittoryID, and callers using named arguments
        /// must use that exact spelling.
        /// </summary>
        void ReceiptConfirmPostForPC(string receiptId, string hittoryID);

        /// <summary>
        /// 备货并拣货 By Case
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="skuID"></param>
        /// <param name="loc"></param>
        /// <param name="caseID"></param>
        /// <returns></returns>
        public List<SyncResult> AllcationAndPickByCase(string shippingOrderID, string skuID, string loc, List<string> caseID);

        /// <summary>
        /// 获取收货上架库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="areaId"></param>
        /// <returns></returns>
        string GetSuggestLoc(string lpnId, string areaId, List<String> locFromTaskTypescs, List<String> locFromSameLotTypescs);

        #region 收货上架合并过账

        /// <summary>
        /// 一键收货上架
        /// </summary>
        /// <param name="lpnIds"></param>
        /// <param name="putawayLoc"></param>
        /// <returns></returns>
        string OneKeyReceivingPutaway(List<String> lpnIds, string putawayLoc);

        #endregion

        /// <summary>
        /// 非入库单入库对账校验（收货后、上架后）程序调用
        /// </summary>
        /// <param name="receiptType">类型</param>
        void NoReferenceReceiptCheck(string receiptType);


        /// <summary>
        /// 装车确认（By 拣货单ID）
        /// </summary>
        /// <returns></returns>
        List<SyncResult> LoadOrderShippingByPickIds(string loadId, List<string> pickIds);

        /// <summary>
        /// 保存装车单
        /// </summary>
        /// <param name="loadOrderDTO"></param>
        /// <returns></returns>
        string SaveLoadeOrder(LoadOrderEditDTO loadOrderDTO);
    }
}
