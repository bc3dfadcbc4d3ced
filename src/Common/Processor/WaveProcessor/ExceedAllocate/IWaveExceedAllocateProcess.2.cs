/*
 * Handles exceed allocation during wave allocation. Init receives the owner, the Sku, the
 * allocation rules, the inventory, and optional lot tracking fields and options. The process then
 * allocates against wave distribute infos and creates replenishment. It keeps uncompleted
 * inventory and replenishment preview requests per vinventory.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate
{
    public interface IWaveExceedAllocateProcess
    {
        AllocateInvProcessor AllocateInvProcess { get; }
        /// <summary>
        /// Returns the inventory rows that apply to a given sku_replenishment record.
        /// </summary>
        List<vinventory> GetInvs(sku_replenishment skuRep);
        bool IsValid { get; }

        bool IsAllowPartReplenishment { get; set; }

        bool IsAllowExceedAllocated();

        /// <summary>
        /// Filters replenishment records for one owner and a list of Sku ids.
        /// </summary>
        List<sku_replenishment> GetValidSkuReps(string skuOwnerId, List<string> skuIds);
        void SetInvProcess(AllocateInvProcessor allocateInvProcess);

        /// <summary>
        /// Only the owner, Sku, rules and inventory are required; trackingLot, both field-name
        /// arrays and options default to null.
        /// </summary>
        void Init(string skuOwnerId, string skuId, List<allocate_rule_detail> rules,
            List<vinventory> invs,
            LotAttributeDTO trackingLot = null, string[] trackingLotFields = null, string[] uniqueKeyFields = null,
            ReplenishmentTaskOptions options = null
        );

        /// <summary>
        /// Takes a batch of distribute infos and returns nothing; GetAllocateInvDatas reads the
        /// allocation data for a single info.
        /// </summary>
        void Allocate(List<WaveOrderDistributeInfo> distributeInfos);

        List<AllocateInvData> GetAllocateInvDatas(WaveOrderDistributeInfo distributeInfo);

        void CreateReplenishment(string excessStockupStatus);

        /// <summary>
        /// Looks up a replenishment id from an inventory row and a location.
        /// </summary>
        string GetReplenshmentId(vinventory inv, string loc);

        /// <summary>
        /// isTrackingLpn defaults to true when it is omitted.
        /// </summary>
        void AddExceedAllocateUnCompletedInvs(replenishment replenishment, decimal invQty, InvKeyDTO lotId,
            bool isTrackingLpn = true);

        /// <summary>
        /// 获取可超配未完成库存
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="skuIds"></param>
        /// <param name="lot"></param>
        /// <param name="trackingLotFields"></param>
        /// <returns></returns>
        List<vinventory> GetExceedAllocateUnCompletedInvs(allocate_rule_detail detail, List<string> skuIds,
                            LotAttributeDTO lot = null, string[] trackingLotFields = null);

        void SetDataCollect(IBusinessFunctionStepDataCollect collect);
        string GetNotAllowExceedAllocatedReason();

        /// <summary>
        /// Get and Set exchange the same dictionary shape, mapping each vinventory to its
        /// replenishment preview requests.
        /// </summary>
        Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> GetExceedAllocates();

        void SetExceedAllocates(Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> exceedAllocates);


        /// <summary>
        /// 获取动态生成的（用于同步单据行扣减库存） 
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        List<vinventory> GetOrginalInvs(vinventory inv);
    }
}
