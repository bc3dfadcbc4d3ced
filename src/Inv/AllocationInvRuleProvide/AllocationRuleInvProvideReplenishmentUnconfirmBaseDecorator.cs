/*
 * Supplies inventory for rule-based allocation while taking unconfirmed replenishment tasks into
 * account. Init must run first: it stores the exceed-allocate process and the
 * unconfirmed-replenishment holder, loads open replenishments for the first registered owner, and
 * passes them to the subclass's CalcExceedAllocateUnCompletedInvs. GetRuleDetails records the lot
 * and tracking fields that GetInvs later hands to the exceed-allocate process. GetInvs puts that
 * process's inventory ahead of the wrapped provider's rows, then lets the
 * unconfirmed-replenishment holder adjust available quantity before returning.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OtherSetting;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using SCM.WMS7.Service.Inv.UnholdInventory;
using SCM.WMS7.Service.Outbound.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.AllocationInvRuleProvide
{
    /// <summary>
    /// 补货任务未确认库存按照分配规则分配
    /// </summary>
    public abstract class AllocationRuleInvProvideReplenishmentUnconfirmBaseDecorator : AllocationRuleInvProvideDecorator
    {
        #region 解除锁定补货任务库存

        // 补货任务未确认库存
        protected IWaveExceedAllocateProcess overAllocateProcess;

        protected UnconfirmReplenishmentInventory unconfirmReplenishmentInventory;

        /// <summary>
        /// Chooses which replenishments Init loads: true keeps only those whose excess stockup
        /// status is Open, and false keeps only those with any other status.
        /// </summary>
        protected bool isExceedAllocateRepPriority = false;

        /// <summary>
        /// GetRuleDetails sets this and GetInvs reads it, so GetRuleDetails must run first for the
        /// lot to reach the exceed-allocate query; until then it is null.
        /// </summary>
        public LotAttributeDTO Lot { get; private set; }

        private string[] TrackingLotFields { get; set; }

        private CacheOwnerInfo ownerInfo;

        protected readonly CrudRepositoryBase repo;

        public AllocationRuleInvProvideReplenishmentUnconfirmBaseDecorator(CrudRepositoryBase repo,
            CacheOwnerInfo ownerInfo)
        {
            this.repo = repo;
            this.ownerInfo = ownerInfo;
        }

        public virtual void Init(IWaveExceedAllocateProcess overAllocateProcess,
            UnconfirmReplenishmentInventory unconfirmReplenishmentInventory, bool isExceedAllocateRepPriority = false)
        {
            this.overAllocateProcess = overAllocateProcess;
            this.unconfirmReplenishmentInventory = unconfirmReplenishmentInventory;
            this.isExceedAllocateRepPriority = isExceedAllocateRepPriority;
            // Order matters here: the fields above must be set before loading, because the query
            // reads isExceedAllocateRepPriority.
            var reps = this.GetUnConfirmReplenishments();
            CalcExceedAllocateUnCompletedInvs(overAllocateProcess, reps);
        }

        protected abstract void CalcExceedAllocateUnCompletedInvs(IWaveExceedAllocateProcess overAllocateProcess,
            List<replenishment> replenishments);

        public override List<allocate_rule_detail> GetRuleDetails(string ownerId, LotAttributeDTO lot = null,
            string[] trackingLotFields = null, string rotationRuleId = null)
        {
            Lot = lot;
            TrackingLotFields = trackingLotFields;
            return base.GetRuleDetails(ownerId, lot, trackingLotFields, rotationRuleId);
        }

        public override List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            // With no wrapped provider, no lookup runs, including the exceed-allocate one.
            if (provide == null)
            {
                return new List<vinventory>();
            }

            var invs = provide.GetInvs(detail, skuIds);
            var exInvs = this.overAllocateProcess.GetExceedAllocateUnCompletedInvs(detail, skuIds, this.Lot,
                this.TrackingLotFields);
            // Inserting at index 0 puts exceed-allocate rows ahead of the provider's own rows in
            // the list passed on.
            invs.InsertRange(0, exInvs);
            //对补货库存未确认库存`进行处理
            return unconfirmReplenishmentInventory.HoldAvalilableQty(invs);
        }

        /// <summary>
        /// 获取未确认的补货任务
        /// </summary>
        private List<replenishment> GetUnConfirmReplenishments()
        {
            string[] replenishmentStatus;
            var ownerId = this.ownerInfo.GetRegisterFirstOwnerId();
            var skuIds = this.ownerInfo.GetRegisterSkuIds(ownerId);
            // If the first registered owner has no registered SKUs, no query runs and an empty
            // list is returned.
            if (skuIds.Count > 0)
            {
                replenishmentStatus = new[]
                {
                    ReplenishmentStatus.NewAllocated.ToString(), ReplenishmentStatus.New.ToString(),
                    ReplenishmentStatus.Get.ToString(), ReplenishmentStatus.Assign.ToString(),
                };
                var repQuery = this.repo.GetQueryableByQuery<replenishment>(n =>
                    replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == ownerId &&
                    skuIds.Contains(n.SKU_ID));
                if (isExceedAllocateRepPriority)
                {
                    repQuery = repQuery.Where(n => n.EXCESS_STOCKUP_STATUS_SC == ReplenishmentExcessStockupStatus.Open);
                }
                else
                {
                    repQuery = repQuery.Where(n =>
                        n.EXCESS_STOCKUP_STATUS_SC != ReplenishmentExcessStockupStatus.Open);
                }

                return repQuery.ToList();
            }

            return new List<replenishment>();
        }

        #endregion
    }
}
