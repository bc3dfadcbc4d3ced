/*
 * Declares over-allocation handling for a wave SKU. Init takes the SKU owner and SKU, allocate
 * rule details and inventory; an AllocateInvProcessor and a step data collector arrive through
 * separate setters. Allocate works over wave order distribution info, allocate data is read per
 * distribution info, and CreateReplenishment takes an over-stock status string. The inventory
 * allocated ahead in the wave is held as a map from vinventory to replenishment preview requests,
 * which can be read and replaced as a whole. Uncompleted over-allocated inventory is added per
 * replenishment and is queried per rule detail and SKU list.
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
    /// <summary>
    /// 超量分配处理方式
    /// </summary>
    public interface IWaveExceedAllocateProcess
    {
        /// <summary>
        /// 分配库存逻辑
        /// </summary>
        AllocateInvProcessor AllocateInvProcess { get; }
        List<vinventory> GetInvs(sku_replenishment skuRep);

        /// <summary>
        /// 波次物品有效
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// 可部分补货
        /// </summary>
        bool IsAllowPartReplenishment { get; set; }

        /// <summary>
        /// 允许超分配
        /// </summary>
        bool IsAllowExceedAllocated();


        /// <summary>
        /// 获取有效的SKU补货定义
        /// </summary>
        List<sku_replenishment> GetValidSkuReps(string skuOwnerId, List<string> skuIds);

        /// <summary>
        /// Takes an AllocateInvProcessor, the same type that the read-only AllocateInvProcess
        /// property returns.
        /// </summary>
        void SetInvProcess(AllocateInvProcessor allocateInvProcess);

        /// <summary>
        /// Only the owner, SKU, rules and inventory are required; the tracking lot, the
        /// tracked-field and unique-key-field arrays and the replenishment task options all default
        /// to null.
        /// </summary>
        void Init(string skuOwnerId, string skuId, List<allocate_rule_detail> rules, List<vinventory> invs, LotAttributeDTO trackingLot = null, string[] trackingLotFields = null, string[] uniqueKeyFields = null, ReplenishmentTaskOptions options = null);

        /// <summary>
        /// 遍历验证sku补货设置
        /// </summary>
        void Allocate(List<WaveOrderDistributeInfo> distributeInfos);

        /// <summary>
        /// 获得分配数据
        /// </summary>
        List<AllocateInvData> GetAllocateInvDatas(WaveOrderDistributeInfo distributeInfo);
        /// <summary>
        /// 创建补货单
        /// </summary>
        void CreateReplenishment(string excessStockupStatus);

        /// <summary>
        /// 获取补货单号
        /// </summary>
        string GetReplenshmentId(vinventory inv, string loc);

        /// <summary>
        /// 将分配的未处理的库存
        /// </summary>
        void AddExceedAllocateUnCompletedInvs(replenishment replenishment, decimal invQty, InvKeyDTO lotId, bool isTrackingLpn = true);

        /// <summary>
        /// 获得补货轮莫匹配分配的未处理库存
        /// </summary>
        List<vinventory> GetExceedAllocateUnCompletedInvs(allocate_rule_detail detail, List<string> skuIds, LotAttributeDTO lot = null, string[] trackingLotFields = null);

        /// <summary>
        ///  设置收集数据
        /// </summary>
        void SetDataCollect(IBusinessFunctionStepDataCollect collect);

        /// <summary>
        /// 获得超量分配未处理（标准方法）
        /// </summary>
        string GetNotAllowExceedAllocatedReason();

        /// <summary>
        /// 波次中提前分配分配的的库存
        /// </summary>
        Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> GetExceedAllocates();

        /// <summary>
        /// Takes a map of the same type that GetExceedAllocates returns, so a map read from one
        /// process can be handed to another.
        /// </summary>
        void SetExceedAllocates(Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> exceedAllocates);

        List<vinventory> GetOrginalInvs(vinventory inv);
    }
}
