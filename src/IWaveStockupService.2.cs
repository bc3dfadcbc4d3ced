/*
 * Service contract for wave stockup. It covers querying stockup details, auto stockup, cancelling
 * and issuing tasks, filtering stockup details by SKU, location and setting, distributing stockup
 * to containers, pallet merging, creating and cancelling pick tasks, and reading and deleting wave
 * stockup detail records. Several members come in pairs: a list form that returns List<SyncResult>
 * and a single-wave form that returns PartSuccessDTO or nothing. FailResults and SetOptions take
 * part as a read-only result list and an options setter.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface IWaveStockupService
    {
        List<VWaveStockupDetailQueryDTO> GetWaveStockupDetailList(SearchParameters seachParameters);
        List<VWaveStockupDetailQueryDTO> GetWaveStockupDetailPackLevelList(SearchParameters seachParameters);
        /// <summary>
        /// The list form returns SyncResult items, while the single waveId form below returns a
        /// PartSuccessDTO; wh defaults to null in both.
        /// </summary>
        List<SyncResult> WaveAutoStockup(List<string> Waveids, WHConfigQueryDTO wh = null);
        PartSuccessDTO WaveAutoStockup(string waveId, WHConfigQueryDTO wh = null);
        List<SyncResult> WaveCancelStockup(List<string> Waveids);
        List<SyncResult> WaveTaskIssuance(List<string> WaveIds);
        /// <summary>
        /// stockupStatus defaults to null, and conditions takes ConditionItem search conditions
        /// alongside order IDs and a target LPN ID.
        /// </summary>
        List<ShippingStockupDetailQueryDTO> GetDetails(List<string> shppingOrderIds, string toLpnId, List<ConditionItem> conditions, List<int> stockupStatus = null);
        /// <summary>
        /// isWeighted is a nullable bool, so it can be true, false or null.
        /// </summary>
        List<ShippingStockupDetailQueryDTO> FilterBySku(List<ShippingStockupDetailQueryDTO> stockupDetails, string skuId, bool? isWeighted);
        /// <summary>
        /// 过滤源货位，入参null或者空表示不过滤
        /// </summary>
        /// <param name="areaId">仓区</param>
        /// <param name="zoneid">库区</param>
        /// <param name="locUsage">货位类型</param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTO> FilterByLoc(List<ShippingStockupDetailQueryDTO> stockupDetails,string areaId, string zoneid,List<string> locUsage);
        /// <summary>
        /// Takes a list of stockup details and a picktype string and returns a list of the same
        /// type.
        /// </summary>
        List<ShippingStockupDetailQueryDTO> FilteBySysetting(List<ShippingStockupDetailQueryDTO> stockupDetails,string picktype);
        /// <summary>
        /// Works on wave_detail items rather than stockup DTOs.
        /// </summary>
        List<wave_detail> FilteWaveBySyseting(List<wave_detail> wavedetailList);
        /// <summary>
        /// The list form returns SyncResult items; the single-wave form below also takes a pickMode
        /// string and returns nothing.
        /// </summary>
        List<SyncResult> DistributeStockup(List<string> Waveids, List<string> containerIds);
        void DistributeStockup(string waveId, List<string> containerIds, string pickMode);
        void SetContainerStatus(shipping_container ShippingContainer);
        
        /// <summary>
        /// 原托合并
        /// </summary>
        /// <param name="searchParameter"></param>
        List<SyncResult> MergerPallet(SearchParameter searchParameter);

        /// <summary>
        /// 原托合并
        /// </summary>
        /// <param name="seachParameters"></param>
        List<VStockupDetailMergeQueryDTO> GetSockupDMergeList(SearchParameters seachParameters);
        
        /// <summary>
        /// Identifies the target by wave ID and target LPN ID.
        /// </summary>
        void ConfirmCompleted(string waveId, string toLpnId);

        List<SyncResult> WaveSyncDps(List<string> Waveids);

        /// <summary>
        /// 获取备货超量信息
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        StockupExceedInfoDTO GetStockupExceedInfo(string shippingOrderId, decimal lineId);

        /// <summary>
        /// 获取出库单某一行明细的备货超量数据，按照拣货货位分组汇总
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <param name="pieceLocIds"></param>
        /// <returns></returns>
        StockupExceedByLocInfoDTO GetStockupExceedInfoGroupLoc(string shippingOrderId, decimal lineId, List<string> pieceLocIds);
        /// <summary>
        /// 依据备货规则做分组
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTO> ToGroupByStockupRule(List<ShippingStockupDetailQueryDTO> data);

        /// <summary>
        /// 创建拣货任务
        /// </summary>
        List<SyncResult> CreatePickTask(List<string> waveIds);

        /// <summary>
        /// tasks defaults to null, so callers can pass only the wave ID.
        /// </summary>
        void CancelPickTask(string waveId, List<wave_pick_task> tasks = null);

        /// <summary>
        /// 获取波次拣货任务信息
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        ShippingOrderStockUpQueryDTO GetStotupResultByWaybillNo(string waybillNo);

        /// <summary>
        /// Read-only list of SyncResult items with no setter in this contract.
        /// </summary>
        List<SyncResult> FailResults { get; }

        void SetOptions(WaveStockupOptions options);

        /// <summary>
        /// Takes one wave ID and a list of container IDs, like the single-wave DistributeStockup,
        /// but returns SyncResult items.
        /// </summary>
        List<SyncResult> CancelDistributeStockup(string waveId, List<string> containerIds);

        /// <summary>
        /// 更新集合集中信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="toLpnIds"></param>
        /// <param name="locConvergeId"></param>
        void UpdateLocConverge(string waveId, List<string> toLpnIds, string locConvergeId);

        /// <summary>
        /// Takes several wave IDs and returns one WaveShippingProcessEditDTO.
        /// </summary>
        WaveShippingProcessEditDTO GetWaveShippingProcess(List<string> waveIds);

        #region 波次备货明细（track备货超量信息）

        /// <summary>
        /// GetDetail takes a guid, while GetDetails(waveId) overloads the multi-parameter
        /// GetDetails above by arity.
        /// </summary>
        wave_stockup_detail GetDetail(string guid);

        List<wave_stockup_detail> GetDetails(string waveId);

        /// <summary>
        /// Deletes by guid, whereas DeleteDetails below deletes by wave ID.
        /// </summary>
        void DeleteDetail(string guid);

        void DeleteDetails(string waveId);

        #endregion
    }
}
