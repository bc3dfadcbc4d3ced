using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SOLTETOR;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Several members here take no arguments and act on values stored by the last SetParam
    /// overload, so one instance should serve one operation sequence at a time.
    /// </summary>
    public interface IYLLYService
    {
        /// <summary>
        /// Only orderId, skuId and loc must be given; isNextLoc is a string rather than a bool, and
        /// lineID falls back to 0 when omitted.
        /// </summary>
        void SetParam(string orderId, string skuId, string loc, string isNextLoc = null, string lpnId = null, List<int> statusList = null,decimal lineID=0);
        /// <summary>
        /// The ByCaseId members below take no case argument, so they depend on the case stored
        /// here.
        /// </summary>
        void SetParam(string caseId);
        void SetParam(List<PickInfo> pickInfo);
        /// <summary>
        /// Takes and returns nothing, so a failed check can only surface as an exception or as
        /// state left on the instance.
        /// </summary>
        void CheckLpnInfo();
        /// <summary>
        /// 包材用
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTOEx> GetShippingStockupDetails(SearchParameters searchParameters);
        /// <summary>
        /// 拣货包/备货包
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTOEx> GetGroupShippingStockupDetails(SearchParameters searchParameters);
        /// <summary>
        /// 获取SkuId+ownerid下所有lot1相同的详细库存
        /// </summary>
        /// <returns></returns>
        List<VInventoryQueryDTOEx> GetInventoiesByCaseId();
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取指定Sku、储位、lot1下所有lot2、lot3都相同的详细库存
        /// </summary>
        /// <returns></returns>
        List<VInventoryQueryDTOEx> GetInventoiesByLotAttribute();
#endif
        List<ShippingOrderDetailQueryDTOEx> GetShippingOrderDetails(SearchParameters searchParameters);
        List<ShippingOrderDetailQueryDTOEx> GetGroupShippingOrderDetails(SearchParameters searchParameters);
        /// <summary>
        /// 包材用
        /// </summary>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTOEx> GetShippingPickDetails(SearchParameters searchParameters);
        /// <summary>
        /// 拣货包/备货包
        /// </summary>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTOEx> GetGroupShippingPickDetails(SearchParameters searchParameters);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns the matching stock but no separate check result, so a failed check surfaces only
        /// as an exception.
        /// </summary>
        List<VInventoryQueryDTOEx> CheckAndGetPickInventoiesByCaseId();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 检查备货的在库数量、色号、皇冠等级 
        /// </summary>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTOEx> CheckAndGetStockupDetailByCaseId();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Pick reports its outcome as a bool while StockupPick returns nothing; callers of Pick
        /// must test the result.
        /// </summary>
        bool Pick();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        void StockupPick();
#endif
        List<v_shipping_detail_list> SearchShippingDetails(SearchParameters searchParameters);
        List<vinventory> SearchVinventory(SearchParameters searchParameters);
        List<shipping_stockup_detail> SearchShippingStockupDetails(SearchParameters searchParameters);
        List<shipping_pick_detail> SearchShippingPickDetails(SearchParameters searchParameters);


        #region
        /// <summary>
        /// 查询箱号明细
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Shipping_Order"></param>
        /// <param name="Collectiontype"></param>
        /// <returns></returns>
        object GetLPNDetailEX(string Code,string Shipping_Order, string Collectiontype);
        /// <summary>
        /// isUpdate defaults to true, so a caller that omits it gets the true behaviour.
        /// </summary>
        void AddLPNDetailAndUpdateOrderDetailUdf(LpnDetailEditDTO editDTO, List<LpnDetailSaveUDF9> lpnDetails, string SHIPPING_ORDER_ID, bool isUpdate = true);
        /// <summary>
        /// Unlike the add variant this has no isUpdate switch and takes a COLLECTION_TYPE instead.
        /// </summary>
        void UpdateLPNDetailAndUpdateOrderDetailUdf(LpnDetailEditDTO editDTO, List<LpnDetailSaveUDF9> lpnDetails, string SHIPPING_ORDER_ID, string COLLECTION_TYPE);
        #endregion

        List<ReceiptSkuQueryDTO> GetReceiptForLPNReceiving(SearchParameters searchParameters);
        List<ReceiptDetailSkuQueryDTO> GetReceiptDetailForLPNReceiving(SearchParameters searchParameters);
        LpnDetailQueryDTO GetLPNInfoForLPNReceiving(string lpnId);
        /// <summary>
        /// receiveQty and produceDate are nullable, so this can be called without a quantity or a
        /// production date.
        /// </summary>
        void SaveLPNReceiving(string receiptId, decimal lineId, string lpnId, decimal? receiveQty, string produceLot, DateTime? produceDate);
        /// <summary>
        /// putawayqty and lineid arrive as strings, not numbers; externalid and lineid default to
        /// empty strings and both flags to false.
        /// </summary>
        void PutawayByLPN(string receiptid, string caseid, string lpnid, string ownerid, string skuid,
                          LotAttributeDTO skulot, string suggestLoc, string actualptloc, string putawayqty,
                          WHConfigQueryDTO wh, string externalid = "", string lineid = "", bool isSplit = false, bool isAssign = false);
        List<ReceiptDetailHistoryRemainQueryDTO> GetLPNReceivingDetail(SearchParameters searchParameters);

        object GetShippingOrder(SearchParameters searchParameters);

        object GetShippingOrderInfo(string shippingOrderId);

        void UploadCode(string shippingOrderId, List<string> codes);
        List<object> GetShippingOrderReason(string shippingOrderId);

        void ConfirmShippingOrderReason(string shippingOrderId,List<ReasonDetail> REASONS);

        /// <summary>
        /// 数据看板
        /// </summary>
        /// <param name="whs"></param>
        /// <param name="startdataTime"></param>
        /// <param name="enddataTime"></param>
        /// <param name="pageindex"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        object GetDataView(List<string> whs, string startdataTime, string enddataTime, int pageindex, int pagesize);
        /// <summary>
        /// 货位托盘
        /// </summary>
        /// <param name="whs"></param>
        /// <returns></returns>
        object GetDataLOCLPNView(List<string> whs);

        void QualityHold();

        ReceiptDetailHistoryEditDTO GetRecevingModelByReceipt(string RECEIPT_ID, decimal LINE_ID);

        void BindLPNToPutWayDteail(List<BatchPutawayPara> batchputawaypara);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns a bool like Pick; qty is a decimal, so fractional quantities can be requested.
        /// </summary>
        bool PickByLot(decimal qty, LotAttributeDTO LotAttribute);
#endif
    }
}
