using Quantum.FrameWorkCore.EFEx.DynamicSearch;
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
    /// Loading, platform, picking, receiving restriction and billing operations for one retail
    /// customer; load, LPN and platform ids are passed as plain strings throughout.
    /// </summary>
    public interface IJalvaviaService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// LPN分拣单装货 
        /// </summary>
        /// <param name="loadOrderId">装车单号</param>
        /// <param name="lpnId">LPN</param>
        /// <returns></returns>
        LPNPickLoadResultDataDTO LPNPickLoad(string loadOrderId, string lpnId);
#endif
        /// <summary>
        /// 取消(LPN分拣单)装货
        /// </summary>
        /// <param name="loadId"></param>
        void CancelLPNPickLoad(string loadId);
        /// <summary>
        /// 取消(LPN分拣单)装货
        /// </summary>
        /// <param name="loadId"></param>
        LPNPickLoadResultDataDTO CancelLPNPickLoadScan(string loadId,string lpnId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拒绝确认回传订单（单号拒绝）
        /// </summary>
        /// <param name="pickIdLis">wave_pick_task_id，pickId</param>
        /// <returns></returns>
        string RefusedConfirmToReceipt(List<string> pickIdLis);
#endif
        /// <summary>
        /// 单纯的拒绝回传SH021订单，不走其他任何逻辑（用于修复原先拒绝回传的逻辑有BUG，数据没有回传到SH021）
        /// </summary>
        /// <param name="pickIdLis"></param>
        /// <returns></returns>
        bool RefusedConfirm(List<string> pickIdLis);

        /// <summary>
        /// 更新装车单回传数据
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        bool RefreshLoadOrderSync(string loadId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询装车回传数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<UpdateShipmentByWmsLoadingDTOWms> GetLoadOrderSync(SearchParameters search);
#endif
        /// <summary>
        /// 添加一个装车领用信息
        /// </summary>
        /// <param name="whShippingInfos"></param>
        void InsertWhShippingInfo(List<WhShippingInfo> whShippingInfos);
        /// <summary>
        /// 获取一个装车领用信息列表
        /// </summary>
        /// <param name="LOAD_ID"></param>
        /// <returns></returns>
        object  GetWhShippingInfo( string LOAD_ID);

        /// <summary>
        /// 检查LPN是否在库位上
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="LpnId"></param>
        /// <returns></returns>
        object CheckLpnByLoc( string Loc,  string LpnId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 判断是否已经拣货完成
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <returns></returns>
        bool IsPickCarryOut(ShippingStockupPickInfo pickInfo);
#endif

        /// <summary>
        /// 商超Lp是否已经做样品拣货操作
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        bool IsSampled(string toLpnId);

        /// <summary>
        /// 为关联的拆零出库拣货明细设置托盘信息
        /// </summary>
        /// <param name="containerInfo"></param>
        void SetContainerInfo(ShippingContainerEditDTO containerInfo);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 扩展拆零出库拣货明细
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <param name="lot"></param>
        bool StockupPickExten(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot);
#endif

        /// <summary>
        /// 批量获取波次明细并修改波次明细的PackUDF8和Packudf9
        /// </summary>
        /// <param name="Ids"></param>
        void BatchUpdatePackUdf(List<string> Ids);

        /// <summary>
        /// Returns an untyped object, so callers must know the shape the implementation builds for
        /// a barcode.
        /// </summary>
        object GetBarocdeCheckAnalysis(string barcode);

        /// <summary>
        /// 释放平台
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="platformId"></param>
        void ReleasePlatform(string loadId, string platformId);

        /// <summary>
        /// 使用平台
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="platformId"></param>
        void UsingPlatform(string loadId, string platformId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据货位容器编码进行拣货（只会拣货Toloc类型为货位容器的拣货明细单据）
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="skuLpnSettingUsedInfos"></param>
        void ShippingContainerPick(string containerId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos);
#endif

        /// <summary>
        /// 更新计费表UDF数据
        /// </summary>
        /// <param name="payableId"></param>
        void UpdateBillingReceivableUdfByCustomerInfo(string payableId);

        /// <summary>
        /// Returns entities directly, not DTOs, as do the other receiving restriction members.
        /// </summary>
        List<tt_wmszfc_receiving_restriction> SearchReceivingRestriction(SearchParameters search);

        /// <summary>
        /// Reads a single restriction by its id.
        /// </summary>
        tt_wmszfc_receiving_restriction GetReceivingRestriction(string id);

        /// <summary>
        /// Saves a whole list in one call and returns one string rather than a result per item.
        /// </summary>
        string SaveReceivingRestrictions(List<tt_wmszfc_receiving_restriction> infos);

        /// <summary>
        /// Takes a list, so several restrictions are removed in one call.
        /// </summary>
        void DeleteReceivingRestriction(List<string> ID);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据LPN明细分拣计划单数据创建LPN任务，发送LPN拣货单。
        /// </summary>
        /// <param name="waveId">Wave</param>
        /// <param name="toLpnIds">拼箱Lp集合</param>
        List<SyncResult> SendStockupTask(string waveId,List<string> toLpnIds);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 整箱拣货动作
        /// </summary>
        /// <param name="taskInfos"></param>
         List<SyncResult> WholeLpnStockupPick(List<StockupTaskDetailDTO> taskInfos);
#endif


         /// <summary>
         /// History guid comes first and billing id second; both are strings, so swapping them
         /// still compiles.
         /// </summary>
         void UpdatePayBillingIDToInvHistoryPayBillingID(string hisguid, string billingID);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Paged by pageInfo over the given billing receivable ids; rows come back untyped.
        /// </summary>
        IEnumerable<object> GetInventoryHistoryInfos(IEnumerable<string> billingReceivableIds, PageInfo pageInfo);
#endif
    }
}
