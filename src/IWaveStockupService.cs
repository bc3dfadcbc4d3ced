/*
 * Drives wave stockup. Batch operations over lists of wave ids return SyncResult lists, while
 * single-wave overloads return PartSuccessDTO or nothing. Detail queries, filters and grouping
 * work on ShippingStockupDetailQueryDTO lists, taking a list in and returning a list. SetOptions
 * and SetContainerStatus return nothing and FailResults is get-only, so implementers carry state
 * between calls.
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

        //按波次分配拣货单

        List<SyncResult> WaveAutoStockup(List<string> Waveids, WHConfigQueryDTO wh = null);

        /// <summary>
        /// Single-wave overload that returns PartSuccessDTO instead of a SyncResult list; wh is
        /// null when omitted.
        /// </summary>
        PartSuccessDTO WaveAutoStockup(string waveId, WHConfigQueryDTO wh = null);

        //按波次移除拣货单(所有波次的任务单记录均转为历史)
        List<SyncResult> WaveCancelStockup(List<string> Waveids);

        List<SyncResult> WaveTaskIssuance(List<string> WaveIds);

        /// <summary>
        /// 根据条件匹配备货明细
        /// </summary>
        /// <param name="shppingOrderIds"></param>
        /// <param name="toLpnId"></param>
        /// <param name="conditions"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTO> GetDetails(List<string> shppingOrderIds, string toLpnId, List<ConditionItem> conditions, List<int> stockupStatus = null);

        /// <summary>
        /// 按商品过滤备货明细
        /// </summary>
        /// <param name="stockupDetails"></param>
        /// <param name="skuId"></param>
        /// <param name="isWeighted"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTO> FilterBySku(List<ShippingStockupDetailQueryDTO> stockupDetails, string skuId, bool? isWeighted);

        /// <summary>
        /// 按库位过滤备货明细
        /// </summary>
        /// <param name="stockupDetails"></param>
        /// <param name="areaId"></param>
        /// <param name="locUsage"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTO> FilterByLoc(List<ShippingStockupDetailQueryDTO> stockupDetails, string areaId, string zoneid, List<string> locUsage);

        /// <summary>
        /// Takes a detail list and returns one, like FilterBySku and FilterByLoc, so these filters
        /// can be chained one after another.
        /// </summary>
        List<ShippingStockupDetailQueryDTO> FilteBySysetting(List<ShippingStockupDetailQueryDTO> stockupDetails, string picktype);
        /// <summary>
        /// Takes only the wave_detail list, so any criteria come from the implementer.
        /// </summary>
        List<wave_detail> FilteWaveBySyseting(List<wave_detail> wavedetailList);

        /// <summary>
        /// 根据指定待备货箱分配备货明细
        /// </summary>
        /// <param name="Waveids"></param>
        /// <param name="containerIds"></param>
        /// <returns></returns>
        List<SyncResult> DistributeStockup(List<string> Waveids, List<string> containerIds);

        /// <summary>
        /// Single-wave overload that adds a pickMode string and returns nothing, unlike the list
        /// overload, which returns SyncResult list.
        /// </summary>
        void DistributeStockup(string waveId, List<string> containerIds, string pickMode);

        void SetContainerStatus(shipping_container ShippingContainer);

        /// <summary>
        /// 按商品+库存状态+有效期+批次号+库位+货箱属性合板
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        List<SyncResult> MergerPallet(SearchParameter searchParameter);

        //合板备货明细列表
        List<VStockupDetailMergeQueryDTO> GetSockupDMergeList(SearchParameters seachParameters);

        /// <summary>
        /// 退出确认，验证通过后，更新订单状态
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="toLpnId"></param>
        void ConfirmCompleted(string waveId, string toLpnId);

        List<SyncResult> WaveSyncDps(List<string> Waveids);

        /// <summary>
        /// Looks up by shipping order id plus a decimal line id.
        /// </summary>
        StockupExceedInfoDTO GetStockupExceedInfo(string shippingOrderId, decimal lineId);

        /// <summary>
        /// Same key as GetStockupExceedInfo plus a list of piece location ids, returning a
        /// by-location DTO.
        /// </summary>
        StockupExceedByLocInfoDTO GetStockupExceedInfoGroupLoc(string shippingOrderId, decimal lineId, List<string> pieceLocIds);

        /// <summary>
        /// Takes and returns a detail list; any grouping happens inside the implementer.
        /// </summary>
        List<ShippingStockupDetailQueryDTO> ToGroupByStockupRule(List<ShippingStockupDetailQueryDTO> data);

        List<SyncResult> CreatePickTask(List<string> waveIds);

        /// <summary>
        /// tasks is null when omitted.
        /// </summary>
        void CancelPickTask(string waveId, List<wave_pick_task> tasks = null);
        ShippingOrderStockUpQueryDTO GetStotupResultByWaybillNo(string waybillNo);

        /// <summary>
        /// Get-only, so callers can read the list but cannot replace it through this interface.
        /// </summary>
        List<SyncResult> FailResults { get; }

        /// <summary>
        /// Returns nothing, so the options can reach other calls only through implementer state.
        /// </summary>
        void SetOptions(WaveStockupOptions options);
        /// <summary>
        /// Takes the same wave id and container ids as the single-wave DistributeStockup but
        /// returns a SyncResult list.
        /// </summary>
        List<SyncResult> CancelDistributeStockup(string waveId, List<string> containerIds);
        void UpdateLocConverge(string waveId, List<string> toLpnIds, string locConvergeId);
        WaveShippingProcessEditDTO GetWaveShippingProcess(List<string> waveIds);

        /// <summary>
        /// GetDetail and DeleteDetail address one wave_stockup_detail by guid, while GetDetails and
        /// DeleteDetails take a wave id.
        /// </summary>
        wave_stockup_detail GetDetail(string guid);

        List<wave_stockup_detail> GetDetails(string waveId);

        void DeleteDetail(string guid);

        void DeleteDetails(string waveId);

    }


}
