using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SYVODOR;
using SCM.WMS7.DTO.CustomsDeclaration.RALRIDEX;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IYLLYService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Stores the order, SKU and location that the parameterless members such as Pick,
        /// CheckLpnInfo and GetInventoiesByLotAttribute read, so it must be called before them.
        /// </summary>
        void SetParam(string orderId, string skuId, string loc, string isNextLoc = null, string lpnId = null, List<int> statusList = null,decimal lineID = 0);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Overload that keys the following case-based calls, such as GetInventoiesByCaseId and
        /// CheckAndGetPickInventoiesByCaseId, on a single case id.
        /// </summary>
        void SetParam(string caseId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Overload that loads a batch of pick lines for a later Pick or StockupPick call.
        /// </summary>
        void SetParam(List<PickInfo> pickInfo);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes no arguments, so it validates the LPN stored by the last SetParam call.
        /// </summary>
        void CheckLpnInfo();
#endif

        List<ShippingStockupDetailQueryDTOEx> GetShippingStockupDetails(SearchParameters searchParameters);
        List<ShippingStockupDetailQueryDTOEx> GetGroupShippingStockupDetails(SearchParameters searchParameters);
#if CANNOT_COMPILE // nobody implements or calls it
        List<VInventoryQueryDTOEx> GetInventoiesByCaseId();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<VInventoryQueryDTOEx> GetInventoiesByLotAttribute();
#endif
        List<ShippingOrderDetailQueryDTOEx> GetShippingOrderDetails(SearchParameters searchParameters);
        List<ShippingOrderDetailQueryDTOEx> GetGroupShippingOrderDetails(SearchParameters searchParameters);
        List<ShippingPickDetailQueryDTOEx> GetShippingPickDetails(SearchParameters searchParameters);
        List<ShippingPickDetailQueryDTOEx> GetGroupShippingPickDetails(SearchParameters searchParameters);
#if CANNOT_COMPILE // nobody implements or calls it
        List<VInventoryQueryDTOEx> CheckAndGetPickInventoiesByCaseId();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<ShippingStockupDetailQueryDTOEx> CheckAndGetStockupDetailByCaseId();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Runs on the state left by SetParam. The bool reports whether the pick went through.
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

        /// 查询打托箱
        object GetLPNDetailEX(string Code, string Shipping_Order, string Collectiontype);
        /// <summary>
        /// isUpdate defaults to true, so callers that leave it out also update the order detail UDF
        /// fields.
        /// </summary>
        void AddLPNDetailAndUpdateOrderDetailUdf(SCM.WMS7.DTO.Edit.LpnDetailEditDTO editDTO, List<SCM.WMS7.DTO.Query.LpnDetailSaveUDF9> lpnDetails,string SHIPPING_ORDER_ID, bool isUpdate = true);

        void UpdateLPNDetailAndUpdateOrderDetailUdf(SCM.WMS7.DTO.Edit.LpnDetailEditDTO editDTO, List<SCM.WMS7.DTO.Query.LpnDetailSaveUDF9> lpnDetails, string SHIPPING_ORDER_ID,string COLLECTION_TYPE);

        #region LPN收货
        List<ReceiptSkuQueryDTO> GetReceiptForLPNReceiving(SearchParameters searchParameters);
        List<ReceiptDetailSkuQueryDTO> GetReceiptDetailForLPNReceiving(SearchParameters searchParameters);
        SCM.WMS7.DTO.Query.LpnDetailQueryDTO GetLPNInfoForLPNReceiving(string lpnId);
#if CANNOT_COMPILE // nobody implements or calls it
        void SaveLPNReceiving(string receiptId, decimal lineId, string lpnId, decimal? receiveQty, string produceLot, DateTime? produceDate);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// putawayqty arrives as a string. externalid and lineid default to empty strings, not
        /// null.
        /// </summary>
        void PutawayByLPN(string receiptid, string caseid, string lpnid, string ownerid, string skuid, SCM.WMS7.DTO.Query.LotAttributeDTO skulot, string suggestLoc, string actualptloc, string putawayqty, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "", string lineid = "", bool isSplit = false, bool isAssign = false);
#endif
        List<ReceiptDetailHistoryRemainQueryDTO> GetLPNReceivingDetail(SearchParameters searchParameters);
        #endregion
#if CANNOT_COMPILE // nobody implements or calls it
        object GetShippingOrder(SearchParameters searchParameters);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        object GetShippingOrderInfo(string shippingOrderId);
#endif
        void UploadCode(string shippingOrderId, List<string> codes);
        List<object> GetShippingOrderReason(string shippingOrderId);
        void ConfirmShippingOrderReason(string shippingOrderId, List<SCM.WMS7.DTO.Api.SOLTETOR.ReasonDetail> REASONS);

        object GetDataView(List<string> whs, string startdataTime, string enddataTime, int pageindex, int pagesize);
        object GetDataLOCLPNView(List<string> whs);
#if CANNOT_COMPILE // nobody implements or calls it
        void QualityHold();
#endif
        DTO.Edit.ReceiptDetailHistoryEditDTO GetRecevingModelByReceipt(string RECEIPT_ID, decimal LINE_ID);
#if CANNOT_COMPILE // nobody implements or calls it
        void BindLPNToPutWayDteail(List<DTO.Other.BatchPutawayPara> batchputawaypara);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Picks the given quantity of the stock that matches the lot attributes, using the order
        /// context set by SetParam.
        /// </summary>
        bool PickByLot(decimal qty, LotAttributeDTO LotAttribute);
#endif
    }

}
