/*
 * Builds the stock a replenishment may treat as exceed inventory during wave allocation, from
 * move-pick details less the quantity that outbound pick details have already allocated at the
 * same lot, location, pallet and case. Validation accepts only a replenishment template limited to
 * allocated inventory and rejects a wave template that gives replenishment priority for exceed
 * allocation. SetBuildInvData must be called before GenerateExceedInv, which reads the move-pick
 * list without a null check. SetInvMovePickInvs optionally supplies a ready-made
 * source-to-move-pick lookup that replaces the base lookup.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.ReplenishmentProcessor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate
{
    /// <summary>
    /// 波次分配补货明细处理
    /// </summary>
    public class WaveAllocateExceedAllocateProcess : WaveExceedAllocateBaseProcess
    {
        /// <summary>
        /// Resolved from the work context in the constructor; used here only to load lot attributes
        /// for the move-pick lots.
        /// </summary>
        protected CrudRepositoryBase crud;

        public WaveAllocateExceedAllocateProcess(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, SCM.WMS7.Service.Common.Cache.CacheWaveTemplateData waveTemplateData, SCM.WMS7.Service.Outbound.Wave.IWaveRelatedData relatedData)
            : base(unity, ownerInfo, waveTemplateData, relatedData)
        {
            crud = unity.Resolve<CrudRepositoryBase>();
        }

        // 移位拣货明细
        private List<inv_move_pick_detail> movePickDetails;
        // 出库单拣货明细
        private List<shipping_pick_detail> pickDetails;

        /// <summary>
        /// 源库存及移位拣货库存字典对
        /// </summary>
        private Dictionary<vinventory, List<vinventory>> invMovePickInvs;

        /// <summary>
        /// Mutates the request passed in and returns that same instance, keyed by the inventory's
        /// location, LPN, case and lot key.
        /// </summary>
        protected override ReplenishmentPreViewRequestDTO FillRepView(vinventory inv, ReplenishmentPreViewRequestDTO replenishmentPreViewRequestDTO)
        {
            replenishmentPreViewRequestDTO.Inv = new InvKey()
            {
                LOC = inv.LOC,
                LPN_ID = inv.LPN_ID,
                CASE_ID = inv.CASE_ID,
                KEY_LOT = inv.KEY_LOT,
            };
            return replenishmentPreViewRequestDTO;
        }

        /// <summary>
        /// Runs the template check first, then the allocate-mode check; either one stops processing
        /// by throwing a BusinessException.
        /// </summary>
        protected override void Validation()
        {
            CheckHoldInvByInvMove();
            CheckReplenishmentAllocateMode();
        }

        /// <summary>
        /// 检查补货模板是否为指定分配的库存
        /// </summary>
        private void CheckHoldInvByInvMove()
        {
            // Fails unless the replenishment template is limited to allocated inventory.
            if (!ReplenishmentTemplate.IsOnlyIncludeAllocatedInv())
            {
                throw new BusinessException(string.Format
                    (C.R("Outbound_001261"), ReplenishmentTemplate.REPLENISHMENT_TEMPLATE_ID, C.R("REPLENISHMENT_EDIT_SETTING")));
            }
        }

        /// <summary>
        /// 补货分配模式不支持
        /// </summary>
        private void CheckReplenishmentAllocateMode()
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();
            // A wave template set to replenish first on exceed allocation is not supported here.
            if (waveTemplate.IsExceedAllocateRepPriority())
            {
                throw new BusinessException(string.Format
                    (C.R("[{0}]{1}波次分配不支持超量分配(先补货)"), C.R("WAVE_TEMPLATE_ID"), waveTemplate.WAVE_TEMPLATE_ID, C.R("REPLENISHMENT_ALLOCATE_MODE")));
            }
        }

        /// <summary>
        /// The move-pick list is required by GenerateExceedInv; the pick list may be null or empty,
        /// which counts as nothing picked.
        /// </summary>
        public void SetBuildInvData(List<inv_move_pick_detail> movePickDetails, List<shipping_pick_detail> pickDetails)
        {
            this.movePickDetails = movePickDetails;
            this.pickDetails = pickDetails;
        }

        protected override List<vinventory> GenerateExceedInv(replenishment replenishment, SCM.WMS7.DTO.Other.InvKeyDTO lotId, decimal invQty, bool isTrackingLpn)
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();
            var exceedInv = new List<vinventory>();
            // Distinct lots are gathered so lot attributes are fetched in a single query.
            var lots = movePickDetails.Select(n => n.LOT).Distinct().ToList();
            var lotAttrs = crud.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT), true);
            // 移位拣货数量
            foreach (var move in movePickDetails.GroupBy(n => new { n.LOT, n.TO_LOC, n.LPN_ID, n.CASE_ID }))
            {
                // Total moved into this lot, target location, LPN and case combination.
                var invQty1 = move.Sum(n => n.MOVE_QTY);
                // 被拣货数量
                decimal? pickInvQty = 0m;
                // With no pick details the picked quantity stays 0, so the whole moved quantity
                // remains.
                if (pickDetails != null && pickDetails.Any())
                {
                    pickInvQty = pickDetails.Where(n => n.LOT == move.Key.LOT && n.LOC == move.Key.TO_LOC && n.LPN_ID == move.Key.LPN_ID && n.CASE_ID == move.Key.CASE_ID)
                        .Sum(n => n.ALLOCATED_QTY);
                }
                // Only groups with quantity left after picking produce stock; e.g. moved 10 and
                // picked 4 yields one entry, while moved 4 and picked 4 yields none. A null moved
                // total also fails this comparison.
                if (invQty1 > pickInvQty)
                {
                    var inv = new vinventory();
                    // Fields are copied from the first move-pick detail, then overlaid with the
                    // lot's attributes when a matching record exists.
                    inv.Extend(move.First());
                    var lotAttr = lotAttrs.FirstOrDefault(n => n.LOT == move.Key.LOT);
                    if (lotAttr != null)
                    {
                        inv.Extend(lotAttr);
                    }
                    // Total quantity is the full moved amount; the available quantity is derived
                    // from the moved and picked totals together.
                    inv.INV_QTY = invQty1.GetValueOrDefault();
                    inv.AVAILABLE_QTY = new decimal?[] { invQty1, pickInvQty }.GetDecReduce();
                    // 处理补货库位占位符： 发生过超量分配先补货时机
                    inv.LOC = !string.IsNullOrEmpty(replenishment.TO_LOC_PLACEHOLDER) && waveTemplate.IsExceedAllocateRepPriority() ?
                               replenishment.TO_LOC_PLACEHOLDER : replenishment.TO_LOC;
                    // The location was taken from the replenishment rather than from the move's
                    // target location.
                    exceedInv.Add(inv);
                }
            }
            return exceedInv;
        }

        public void SetInvMovePickInvs(Dictionary<vinventory, List<vinventory>> invMovePickInvs)
        {
            this.invMovePickInvs = invMovePickInvs;
        }

        /// <summary>
        /// 获取移位拣货库存
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        protected override List<vinventory> GetMovePickInv(vinventory inv)
        {
            // Without an injected lookup, the base class resolves the move-pick stock.
            if (invMovePickInvs == null)
            {
                return base.GetMovePickInv(inv);
            }
            // The indexer throws KeyNotFoundException when the inventory is not a key of the
            // injected dictionary.
            return invMovePickInvs[inv];
        }
    }
}
