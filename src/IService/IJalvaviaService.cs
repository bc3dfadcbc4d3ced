using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.EntitysUtil;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Jalvavia;
using SCM.WMS7.DTO.Api.JalvaviaFdc;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for the loading, stock-up, receiving restriction and billing integration with the
    /// retail customer.
    /// </summary>
    public interface IJalvaviaService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// WMS接收出库单装车扫描后回调更新WMS信，返回装车单扫描结果默认数据
        /// </summary>
        /// <param name="loadOrderId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        LPNPickLoadResultDataDTO LPNPickLoad(string loadOrderId, string lpnId);
#endif
        /// <summary>
        /// Cancels loading for the whole load order, while the scan variant below undoes one LPN.
        /// </summary>
        void CancelLPNPickLoad(string loadId);
        /// <summary>
        /// Returns refreshed scan result data after removing the LPN from the load.
        /// </summary>
        LPNPickLoadResultDataDTO CancelLPNPickLoadScan(string loadId, string lpnId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Handles refused picks; one variant returns a receipt id and the other only a success
        /// flag.
        /// </summary>
        string RefusedConfirmToReceipt(List<string> pickIdLis);
#endif
        bool RefusedConfirm(List<string> pickIdLis);

        /// <summary>
        /// 刷新装车明细
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        bool RefreshLoadOrderSync(string loadId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Reads the loading data prepared for shipment updates.
        /// </summary>
        List<UpdateShipmentByWmsLoadingDTOWms> GetLoadOrderSync(SearchParameters search);
#endif

        /// <summary>
        /// Shipping info rows are stored and then read back by load id.
        /// </summary>
        void InsertWhShippingInfo(List<WhShippingInfo> whShippingInfos);
        object GetWhShippingInfo(string LOAD_ID);

        /// <summary>
        /// Checks an LPN against the location it is expected at.
        /// </summary>
        object CheckLpnByLoc(string Loc, string LpnId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Checks that run before a stock-up pick is confirmed.
        /// </summary>
        bool IsPickCarryOut(ShippingStockupPickInfo pickInfo);
#endif
        bool IsSampled(string toLpnId);
        void SetContainerInfo(ShippingContainerEditDTO containerInfo);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Stock-up pick with the picked quantity and the lot attributes to apply.
        /// </summary>
        bool StockupPickExten(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot);
#endif

        /// <summary>
        /// Updates the pack user fields for the given ids.
        /// </summary>
        void BatchUpdatePackUdf(List<string> Ids);
        /// <summary>
        /// Parses a scanned barcode into its parts.
        /// </summary>
        object GetBarocdeCheckAnalysis(string barcode);
        /// <summary>
        /// Platform release and use are paired per load and platform.
        /// </summary>
        void ReleasePlatform(string loadId, string platformId);
        void UsingPlatform(string loadId, string platformId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Each setting describes how a SKU fills an LPN in the container.
        /// </summary>
        void ShippingContainerPick(string containerId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos);
#endif
        /// <summary>
        /// Fills billing receivable user fields from customer info for one payable.
        /// </summary>
        void UpdateBillingReceivableUdfByCustomerInfo(string payableId);
        /// <summary>
        /// Receiving restriction records: search, get, save as a batch, and delete by id.
        /// </summary>
        List<tt_wmszfc_receiving_restriction> SearchReceivingRestriction(SearchParameters search);
        tt_wmszfc_receiving_restriction GetReceivingRestriction(string id);
        string SaveReceivingRestrictions(List<tt_wmszfc_receiving_restriction> infos);
        void DeleteReceivingRestriction(List<string> ID);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 推送备货明细数据
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="toLpnIds"></param>
        /// <returns></returns>
        List<SyncResult> SendStockupTask(string waveId,List<string> toLpnIds);
#endif


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 点击按照目标Lpn一键备货播种拣货，（把1个目标Lpn 的所有播种明细拉上来，根据接口返回的WmsStockupTaskDetailGuid进行对应的拣货扣减库存，增加库存）
        /// </summary>
        /// <param name="taskInfos"></param>
        /// <returns></returns>
        List<SyncResult> WholeLpnStockupPick(List<StockupTaskDetailDTO> taskInfos);
#endif

        /// <summary>
        /// Links an inventory history row to a payable billing id.
        /// </summary>
        void UpdatePayBillingIDToInvHistoryPayBillingID(string hisguid, string billingID);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Results are paged by the page info passed in.
        /// </summary>
        IEnumerable<dynamic> GetInventoryHistoryInfos(IEnumerable<string> billingReceivableIds, PageInfo pageInfo);
#endif
    }
}
