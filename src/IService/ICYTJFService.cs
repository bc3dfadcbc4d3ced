using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for the warehouse floor flows driven through container (LPN) moves, AGV transport
    /// and grid ports, separate from the plain master-data services below.
    /// </summary>
    public interface ICYTJFService
    {

#if CANNOT_COMPILE // nobody implements or calls it
        void CYReceiptReceving(string loc, List<CYReceiptDetail> details);
#endif


        /// <summary>
        /// 执行盘点
        /// </summary>
        /// <param name="invCountId">盘点单ID</param>
        /// <param name="lpnId">集装箱ID</param>
        void ExecInvCount(string invCountId, string lpnId, string invCountDetailType, List<InvCountDetailQueryDTO> skuInvCountList, string inboundPosition);

        void CheckGridPort(string gridPortId);

        string EmptyPalletsOutOfStorage(string outbound);


        string EmptyPalletsInStorage(string lpnCode, string inbound, string AGVSite);

        /// <summary>
        /// locCount and isRepPutaway travel with the receiving call itself, so a caller must settle
        /// the location count before receiving rather than after.
        /// </summary>
        void LpnReceving(string lpnId, string lpnStatus, string temporaryPosition, string inboundPosition, List<SCM.WMS7.DTO.Edit.ReceiptDetailHistoryEditDTO> recevingDetailList, int locCount, bool isRepPutaway);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns an int count, so callers compare it directly against the locCount they pass to
        /// LpnReceving.
        /// </summary>
        int GetAvailableLocCount();
#endif

        string BackInStorage(string lpnid, string inbound, string lpnStatus, string pickType);

        /// <summary>
        /// The four CYMove methods share loc, from_lpn, to_lpn and type, and callers run them as
        /// one move, so those values must stay the same across the calls.
        /// </summary>
        string CYMoveCheck(string loc, string from_lpn, string to_lpn, string type);
        /// <summary>
        /// sku_ids is a single string, not a list, the same form CYMoveLpnOut and CYMoveSave
        /// accept.
        /// </summary>
        List<object> CYMoveGetInv(string loc, string from_lpn, string sku_ids, string type);
        bool CYMoveLpnOut(string loc, string from_lpn, string to_lpn, string sku_ids, string type, string outbound);


        /// <summary>
        /// Returns a string, and CYInvMoveConfirm takes a moveId string, so saving and confirming a
        /// move are separate steps.
        /// </summary>
        string CYMoveSave(List<CYInvDetail> details, string loc, string from_lpn, string to_lpn, string sku_ids, string type, string inbound);

#if CANNOT_COMPILE // nobody implements or calls it
        string CYInvMoveConfirm(string moveId);
#endif

        List<SCM.WMS7.Model.Models.vinventory> GetinvInfoByLpn(List<string> LPN);

        object GetShippingPickDetailByLpn(string lpnId, string extension);


        /// <summary>
        /// Takes both the outbound and the resulting LPN status, so the source and target
        /// containers can end in different states after one pick.
        /// </summary>
        void LpnPick(string fromLpnId, string toLpnId, string outboundLpnStatus, string lpnStatus, string inboundPosition, List<SCM.WMS7.DTO.Edit.ShippingPickDetailEditDTO> pickList);


        string CYBatchReceving(List<SCM.WMS7.DTO.Edit.ReceiptDetailHistoryEditDTO> receiptDetailHistories, string Inbound);

#if CANNOT_COMPILE // nobody implements or calls it
        void LpnPutawayConfirm(string lpnId, string putawayLoc);
#endif

        void LpnRePutaway(string lpnId, string putawayLoc, string inboundPosition);

        void LpnReAllocate(string lpnId, string loc);

        string AutoAllocateCheck(string shippingId);

        void AGVCarry(string AGVstart, string AGVend);

        void CheckLoc(string loc);
        void ReplenishmentLpnCallOut(string lpnId, string outboundPosition);
        void InvCountLpnCallOut(string lpnId, string outboundPosition, string invCountId);
        List<SCM.WMS7.DTO.Other.SyncResult> InvCountConfirmAutoInOrOutOfWarehouse(string invCountId);

        /// <summary>
        /// zoneId and locCategory default to null, which leaves those filters out of the call.
        /// </summary>
        List<object> SearchPickInfo(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParam, string zoneId = null, string locCategory = null);

        void BatchPickedAndShipped(List<SCM.WMS7.DTO.Edit.ShippingPickBindingContainerDTO> picks);

        void OrderConfirm(string OrderType, string ExternalId, string Remark);

        void SetQueryModel(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);

        void ReceiptConfirm(string lpnId, string inboundPosition);

#if CANNOT_COMPILE // nobody implements or calls it
        void MoveLpnCallOut(string lpnId, string outboundPosition, string taskType, string fromLoc, string toLoc);
#endif

        void AutoCreateReceipt(string ORDER_STATUS_SC, string ORDER_TYPE_SC, string IsAutoReceiving, string IsClearLpn);

        List<object> GetShippingSearchCondition(List<string> sodUdf13, List<string> locCategorySc, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);

        /// <summary>
        /// groupFields chooses the keys the pick rows are grouped by in the returned
        /// PickDetailGroupDTO list.
        /// </summary>
        List<SCM.WMS7.Service.CustomsDeclaration.PickDetailGroupDTO> GetHorizontalWarehousePicks(List<string> sodUdf13, List<string> locCategorySc, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel, List<string> groupFields);

        /// <summary>
        /// pickQty is decimal, so fractional quantities pass through unchanged.
        /// </summary>
        void ShippedByPick(string ownerId, string skuId, string loc, List<string> pickIds, decimal pickQty);

        void ReceivingMulitPOByCases(string lpnId, List<ReceivingProcessData> receivingProcessData);
        void ConfirmPutawayByLpnId(string lpnId, string suggestLoc);
        /// <summary>
        /// 库存移动确认检查
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="transferConfirmBy"></param>
        void InvConfirmCheck(string transferId, string transferConfirmBy);

        /// <summary>
        /// The Roughcast methods below mirror the replenishment, pick and return flows above for a
        /// separate warehouse kind and keep the same parameter order.
        /// </summary>
        void ReplenishmentLpnCallOutRoughcastWarehourse(string lpnId, string outboundPosition);

        void ReplenishmentLpnCallInRoughcastWarehourse(string lpnId, string receiptId);

        void LpnPickRoughcastWarehourse(string fromLpnId, string toLpnId, string outboundLpnStatus, string lpnStatus, string inboundPosition, List<SCM.WMS7.DTO.Edit.ShippingPickDetailEditDTO> pickList);

#if CANNOT_COMPILE // nobody implements or calls it
        string LpnReturnInRoughcastWarehourse(string lpnId, string inPort);
#endif

        string RoughcastAGVReceipt(string lpnId, string inPort, string agvinPort, string receipt);

        string RoughcastReceipt(string lpnId, string inPort, string receipt);

        /// <summary>
        /// Takes only an execution status, with no order or LPN key.
        /// </summary>
        void RoughcastOutbound(string exeStatus);

        void OneKeyReceivingPutaway(string receiptId, string receiveLoc, string actualPutawayLoc);

        /// <summary>
        /// locIds is one string holding several location ids, not a list.
        /// </summary>
        void BatchReceivingToLocCheck(string locIds);

        /// <summary>
        /// lineIds is one string naming several receipt lines.
        /// </summary>
        void AutoGenetePutawayTaskAndConfirm(string receiptId, string lineIds);


    }
}
