/*
 * Declares the ICYTJFService contract, which every implementing class must supply in full, so
 * adding or changing a signature here forces each implementation to change too. Members take plain
 * string identifiers (lpn, location, port, order and task ids) together with DTO lists such as
 * CYReceiptDetail, ReceiptDetailHistoryEditDTO, ShippingPickDetailEditDTO and
 * InvCountDetailQueryDTO. They return void, a string, a bool, an int or a list. The interface
 * holds no state and fixes no order of calls, so any such rule lives only in the implementation.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    public interface ICYTJFService
    {
        /// <summary>
        /// Returns nothing, so a caller gets no value back to check and sees the outcome only
        /// through whatever the implementation changes.
        /// </summary>
        void CYReceiptReceving(string loc, List<CYReceiptDetail> details);
        void ExecInvCount(string invCountId, string lpnId, string invCountDetailType, List<InvCountDetailQueryDTO> skuInvCountList, string inboundPosition);
        string EmptyPalletsOutOfStorage(string outbound);
        string EmptyPalletsInStorage(string lpnCode, string inbound, string AGVSite);
        /// <summary>
        /// locCount is an int and isRepPutaway a bool, and neither has a default, so every caller
        /// must pass both explicitly alongside the five other arguments.
        /// </summary>
        void LpnReceving(string lpnId, string lpnStatus, string temporaryPosition, string inboundPosition, List<ReceiptDetailHistoryEditDTO> recevingDetailList,int locCount, bool isRepPutaway);
        int GetAvailableLocCount();
        string BackInStorage(string lpnid, string inbound, string lpnStatus, string pickType);
        string CYMoveCheck(string loc, string from_lpn, string to_lpn, string type);
        /// <summary>
        /// Returns List&lt;object&gt;, so callers must cast each item, and sku_ids is a single
        /// string rather than a list.
        /// </summary>
        List<object> CYMoveGetInv(string loc, string from_lpn, string sku_ids, string type);
        bool CYMoveLpnOut(string loc, string from_lpn, string to_lpn, string sku_ids, string type, string outbound);
        string CYMoveSave(List<CYInvDetail> details, string loc, string from_lpn, string to_lpn, string sku_ids, string type, string inbound);
        string CYInvMoveConfirm(string moveId);
        List<vinventory> GetinvInfoByLpn(List<string> LPN);
        /// <summary>
        /// Returns dynamic, so member access on the result is bound at runtime and a misspelled
        /// member compiles but fails only when run.
        /// </summary>
        dynamic GetShippingPickDetailByLpn( string lpnId, string extension);
        void LpnPick(string fromLpnId, string toLpnId, string outboundLpnStatus, string lpnStatus, string inboundPosition, List<ShippingPickDetailEditDTO> pickList);
        string CYBatchReceving(List<ReceiptDetailHistoryEditDTO> receiptDetailHistories, string Inbound);

        void LpnPutawayConfirm(string lpnId, string putawayLoc);
        void LpnRePutaway(string lpnId, string putawayLoc, string inboundPosition);
        void LpnReAllocate(string lpnId,string loc);
        string AutoAllocateCheck(string shippingId);
        void AGVCarry(string AGVstart, string AGVend);
        void CheckLoc(string loc);
        void CheckGridPort(string gridPortId);
        void ReplenishmentLpnCallOut(string lpnId, string outboundPosition);

        void InvCountLpnCallOut(string lpnId, string outboundPosition, string invCountId);
        List<DTO.Other.SyncResult> InvCountConfirmAutoInOrOutOfWarehouse(string invCountId);

        /// <summary>
        /// zoneId and locCategory default to null, so a call passing only searchParam compiles and
        /// the implementation receives null for both.
        /// </summary>
        List<dynamic> SearchPickInfo(SearchParameters searchParam, string zoneId = null, string locCategory = null);

        void BatchPickedAndShipped(List<ShippingPickBindingContainerDTO> picks);

        void OrderConfirm(string OrderType, string ExternalId, string Remark);
        void SetQueryModel(QueryModel queryModel);

        void ReceiptConfirm(string lpnId, string inboundPosition);
        void MoveLpnCallOut(string lpnId, string outboundPosition, string taskType, string fromLoc, string toLoc);

        /// <summary>
        /// Parameters written in upper case, such as ORDER_STATUS_SC, are ordinary strings, and
        /// IsAutoReceiving and IsClearLpn are strings rather than bools, so the accepted values are
        /// set by the implementation.
        /// </summary>
        void AutoCreateReceipt(string ORDER_STATUS_SC, string ORDER_TYPE_SC, string IsAutoReceiving, string IsClearLpn);

        List<dynamic> GetShippingSearchCondition(List<string> sodUdf13, List<string> locCategorySc, QueryModel queryModel);

        List<CustomsDeclaration.PickDetailGroupDTO> GetHorizontalWarehousePicks(List<string> sodUdf13, List<string> locCategorySc, QueryModel queryModel, List<string> groupFields);
        /// <summary>
        /// pickQty is a decimal, so fractional quantities can be passed, while pickIds is a list of
        /// strings.
        /// </summary>
        void ShippedByPick(string ownerId, string skuId, string loc, List<string> pickIds, decimal pickQty);

        void ReceivingMulitPOByCases(string lpnId, List<ReceivingProcessData> receivingProcessData);

        void ConfirmPutawayByLpnId(string lpnId, string suggestLoc);

        void InvConfirmCheck(string transferId,string transferConfirmBy);
        void ReplenishmentLpnCallOutRoughcastWarehourse(string lpnId, string outboundPosition);
        void ReplenishmentLpnCallInRoughcastWarehourse(string lpnId, string receiptId);
        void LpnPickRoughcastWarehourse(string fromLpnId, string toLpnId, string outboundLpnStatus, string lpnStatus, string inboundPosition, List<ShippingPickDetailEditDTO> pickList);
        string LpnReturnInRoughcastWarehourse(string lpnId, string inPort);
        string RoughcastAGVReceipt(string lpnId, string inPort, string agvinPort, string receipt);
        string RoughcastReceipt(string lpnId, string inPort, string receipt);

        void RoughcastOutbound(string exeStatus);

       void OneKeyReceivingPutaway(string receiptId, string receiveLoc, string actualPutawayLoc);

        /// <summary>
        /// locIds is one string despite its plural name, so several ids can only be passed packed
        /// into it in a form the implementation reads.
        /// </summary>
        void BatchReceivingToLocCheck(string locIds);

        /// <summary>
        /// lineIds is likewise a single string next to the receiptId.
        /// </summary>
        void AutoGenetePutawayTaskAndConfirm(string receiptId, string lineIds);
    }
}
