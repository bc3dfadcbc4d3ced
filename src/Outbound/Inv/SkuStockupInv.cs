/*
 * Tracks, per SKU and per key built from the trace fields, the quantity stocked up but not yet
 * picked, and lowers the available quantity of loaded inventory rows by it. Init must run first:
 * it fixes the trace fields, then loads the owner's shipping, wave and production stock-up records
 * for the given SKUs and sums them per key. Before that sum, ReCalcLoc moves wave records onto
 * replenishment target locations. SetInvs indexes inventory rows by the same keys and snapshots
 * their available quantity. AddRange adds more stock-ups and deducts them from matching rows,
 * ResetInvOrignalQty restores the snapshot, and GetStockupQty and HasStockupQty read the sums.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.Inv
{
    public partial class SkuStockupInv : ISkuStockupInv
    { 
        /// <summary>
        /// Fields that build each unique key, without SKU_ID. This stays null until Init runs.
        /// </summary>
        private string[] traceFields;
        /// <summary>
        /// Lazily built cache behind LotKeyFields. Init sets it back to null so it is rebuilt from
        /// new trace fields.
        /// </summary>
        private string[] traceLotFields;
        private CrudRepositoryBase repo;

        /// <summary>
        /// SKU_ID, then unique key, then the inventory row object. AddRange lowers AVAILABLE_QTY
        /// directly on these objects.
        /// </summary>
        private Dictionary<string, Dictionary<string, vinventory>> invs;
        /// <summary>
        /// Each inventory row's AVAILABLE_QTY as it was when SetInvs loaded it, with null stored as
        /// 0. ResetInvOrignalQty writes these values back.
        /// </summary>
        private Dictionary<vinventory, decimal> invOrignalQtys;
        /// <summary>
        /// SKU_ID, then unique key, then the summed STOCKUP_QTY minus PICKED_QTY. It is null until
        /// Init runs, so AddRange and both getters depend on Init being called first.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> stockupedQty;
        public SkuStockupInv(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Null before Init. The outer dictionaries are keyed by SKU, so SKU_ID is left out of
        /// these fields.
        /// </summary>
        public string[] UniqueKeyFields
        {
            get
            {
                return traceFields;
            }
        }

        public string[] LotKeyFields
        {
            get
            {
                // Removes LOC, LPN_ID and CASE_ID from a copy of the trace fields. Any field that
                // is absent is simply not removed. UniqueKeyFields must be set, so Init has to run
                // first.
                if (traceLotFields == null)
                {
                    var traceFieldList = UniqueKeyFields.ToList();
                    traceFieldList.Remove(SCM.WMS7.Contract.Common.ColNames.LOC);
                    traceFieldList.Remove("LPN_ID");
                    traceFieldList.Remove("CASE_ID");
                    traceLotFields = traceFieldList.ToArray();
                }
                return traceLotFields;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="traceFields"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        public void Init(List<string> traceFields, string ownerId, List<string> skuIds)
        {
            // Removes SKU_ID from the caller's own list, not from a copy. SKU already serves as
            // the outer dictionary key.
            if (traceFields.Contains(SCM.WMS7.Contract.Common.ColNames.SKU_ID))
            {
                traceFields.Remove(SCM.WMS7.Contract.Common.ColNames.SKU_ID);
            }
            this.traceFields = traceFields.ToArray();
            this.traceLotFields = null;

            // Runs after traceFields is set, because the stock-up keys are built from it.
            SetStockupedQty(ownerId, skuIds);
        }

       
        /// <summary>
        /// 注入库存
        /// </summary>
        /// <param name="invs"></param>
        public void SetInvs(List<vinventory> invs)
        {
            // Builds keys with this.traceFields so rows match stock-up keys; call it after Init.
            // ToDictionary throws if two rows of one SKU produce the same key.
            this.invs = invs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key,
                n => n.ToDictionary(m => CommonMethod.GenerateUniqueKey(m, this.traceFields), m => m));
            this.invOrignalQtys = invs.ToDictionary(n => n, n => n.AVAILABLE_QTY.GetValueOrDefault());
        }

        public void ResetInvOrignalQty()
        {
            if (this.invOrignalQtys == null)
            {
                return;
            }
            // Undoes every AddRange deduction on the loaded rows. It does nothing if SetInvs has
            // not run.
            foreach (var iq in this.invOrignalQtys)
            {
                iq.Key.AVAILABLE_QTY = iq.Value;
            }
        }
        /// <summary>
        /// 添加一组备货记录进来
        /// </summary>
        /// <param name="stockups"></param>
        public void AddRange(List<production_stockup_detail> stockups)
        {
            // Converts the production records and then reuses the shipping overload, so both kinds
            // follow one path.
            this.AddRange(stockups.Select(n => this.ToDetail(n)).ToList());
        }

        /// <summary>
        /// 生产备货明细转成出库单备货明细
        /// </summary>
        /// <param name="pDetail"></param>
        /// <returns></returns>
        private shipping_stockup_detail ToDetail(production_stockup_detail pDetail)
        {
            var sDetail = WmsAutoMapper.Mapper.Map<production_stockup_detail,
                shipping_stockup_detail>(pDetail);
            sDetail.SHIPPING_ORDER_ID = pDetail.PRODUCTION_ORDER_ID;//对应出库单ID
            return sDetail;
        }

        /// <summary>
        /// 添加一组备货记录进来
        /// </summary>
        /// <param name="stockups"></param>
        public void AddRange(List<shipping_stockup_detail> stockups)
        {
            //按skuId分类
            var skuStockups = stockups.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key,
                n => n.GroupBy(m => CommonMethod.GenerateUniqueKey(m, this.traceFields))
                .ToDictionary(m => m.Key, m => m.Sum(k => k.STOCKUP_QTY - k.PICKED_QTY).GetValueOrDefault()));
            // Stock-up records with a null STOCKUP_QTY or PICKED_QTY add nothing to the sum. A
            // nullable difference is null, and Sum skips nulls.
            foreach (var skuStockup in skuStockups)
            {
                if (!this.stockupedQty.ContainsKey(skuStockup.Key))
                {
                    this.stockupedQty.Add(skuStockup.Key, new Dictionary<string, decimal>());
                }
                var locUniqueKeySkuStockupedQty = this.stockupedQty[skuStockup.Key];
                foreach (var locStockup in skuStockup.Value)
                {
                    if (!locUniqueKeySkuStockupedQty.ContainsKey(locStockup.Key))
                    {
                        locUniqueKeySkuStockupedQty.Add(locStockup.Key, 0);
                    }
                    //更新已被出库单备货的数量
                    locUniqueKeySkuStockupedQty[locStockup.Key] += locStockup.Value;

                    // Only rows with the same SKU and key are lowered. Before SetInvs, only the
                    // sums are updated.
                    if (this.invs != null && this.invs.ContainsKey(skuStockup.Key) && this.invs[skuStockup.Key].ContainsKey(locStockup.Key))
                    {
                        //更新库存中的可用数量
                        this.invs[skuStockup.Key][locStockup.Key].AVAILABLE_QTY -= locStockup.Value;
                        // The result is clamped at zero. For example, available 10 minus
                        // outstanding 15 gives -5, which is stored as 0. A null AVAILABLE_QTY
                        // stays null.
                        if (this.invs[skuStockup.Key][locStockup.Key].AVAILABLE_QTY < 0)
                        {
                            this.invs[skuStockup.Key][locStockup.Key].AVAILABLE_QTY = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 注入备货数量
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        private void SetStockupedQty(string ownerId, List<string> skuIds)
        {
            // An empty SKU list gives an empty map and runs no queries.
            if (skuIds.Count > 0)
            {
                // This status filter applies only to shipping stock-ups. Wave and production
                // records are loaded regardless of status.
                var vaildStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                BatchProcess<string> bp = new BatchProcess<string>(skuIds, 1000);
                var shippingStockups = new List<shipping_stockup_detail>();
                while (!bp.IsProcessEnd)
                {
                    // Each pass queries only the chunk of ids that GetProcessData returns, not the
                    // whole list.
                    var currentSkuIds = bp.GetProcessData();
                    //出库单明细备货记录
                    shippingStockups.AddRange(
                                    repo.GetQueryableByQuery<shipping_stockup_detail>(
                                n => n.OWNER_ID == ownerId && currentSkuIds.Contains(n.SKU_ID) && vaildStatus.Contains(n.STOCKUP_STATUS_SC), false)
                                .ToList());
                    //波次备货记录
                    var waveStockups = repo.GetByQuery<wave_stockup_detail>(
                       n => n.OWNER_ID == ownerId && currentSkuIds.Contains(n.SKU_ID), true).Map<List<wave_stockup_detail>, List<shipping_stockup_detail>>();
                    // Wave records are moved onto replenishment targets before they are summed, so
                    // their quantity counts against the target location's key.
                    waveStockups = this.ReCalcLoc(ownerId, currentSkuIds, waveStockups);
                    shippingStockups.AddRange(waveStockups);
                    //生产备货记录
                    var productionStockups = repo.GetByQuery<production_stockup_detail>(
                       n => n.OWNER_ID == ownerId && currentSkuIds.Contains(n.SKU_ID), true).Map<List<production_stockup_detail>, List<shipping_stockup_detail>>();
                    shippingStockups.AddRange(productionStockups);
                }
                //统计skuID下各唯一键的备货数量
                this.stockupedQty = shippingStockups.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.GroupBy(m => CommonMethod.GenerateUniqueKey(m, this.traceFields))
                .ToDictionary(m => m.Key, m => m.Sum(k => k.STOCKUP_QTY - k.PICKED_QTY).GetValueOrDefault()));
            }
            else
            {
                this.stockupedQty = new Dictionary<string, Dictionary<string, decimal>>();
            }
        }

        /// <summary>
        /// 重新计算库位
        /// <para>当补货时候，未备货足量拆出部分量，将其备到已备货的库位上</para>
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="currentSkuIds"></param>
        /// <param name="waveStockups"></param>
        /// <returns></returns>
        private List<shipping_stockup_detail> ReCalcLoc(string ownerId, List<string> currentSkuIds, List<shipping_stockup_detail> waveStockups)
        {
            // Neither early return changes the list.
            if (waveStockups.Count == 0)
            {
                return waveStockups;
            }

            var replenishmentList = this.GetReplenishments(ownerId, currentSkuIds); //补货记录
            if (replenishmentList.Count == 0)
            {
                return waveStockups;
            }

            //按skuId聚合补货记录
            var skuReplenishments = replenishmentList.GroupBy(n => n.SKU_ID);
            //按skuId聚合波次备货记录
            var skuStockups = waveStockups.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            // Replenishment keys are built from FROM_LOC and FROM_LPN_ID where stockup keys use LOC
            // and LPN_ID, so the two key sets can match.
            var repTraceFields = this.GetRepTraceFields();

            var addList = new List<shipping_stockup_detail>();
            //按skuId遍历补货
            foreach (var skuReplenishment in skuReplenishments)
            {
                // Replenished SKUs that have no wave stock-up are skipped.
                if (!skuStockups.ContainsKey(skuReplenishment.Key))
                {
                    continue;
                }
                //按唯一键聚合跟sku关联的波次备货记录
                var locUniqueKeySkuStockups = skuStockups[skuReplenishment.Key]
                    .GroupBy(m => CommonMethod.GenerateUniqueKey(m, this.traceFields)).ToDictionary(m => m.Key,
                    m => m.OrderBy(n => n.WAVE_ID).ToList());

                //按唯一键聚合补货记录
                var locUniqueKeySkuReplenishments = skuReplenishment.GroupBy(m =>
                 CommonMethod.GenerateUniqueKey(m, repTraceFields));
                foreach (var locUniqueKeySkuReplenishment in locUniqueKeySkuReplenishments)
                {
                    // A replenishment matches stock-ups whose LOC and LPN_ID equal its FROM_LOC
                    // and FROM_LPN_ID, that is, stock-ups still on the replenishment's source.
                    if (!locUniqueKeySkuStockups.ContainsKey(locUniqueKeySkuReplenishment.Key))
                    {
                        continue;
                    }
                    //当前补货的备货记录
                    var locUniqueKeySkuStockup = locUniqueKeySkuStockups[locUniqueKeySkuReplenishment.Key];
                    //将每个波次的出库单明细去重
                    List<string> repToLocIds = locUniqueKeySkuReplenishment.Select(n => n.TO_LOC).Distinct().ToList();
                    List<string> stkLocIds = locUniqueKeySkuStockup.Select(n => n.LOC).Distinct().ToList();
                    //需要备货到的目标库位
                    var diffLocIds = repToLocIds.Except(stkLocIds).ToList();
                    // If each target location already holds a stock-up of this key, nothing moves.
                    if (diffLocIds.Count == 0)
                    {
                        continue;
                    }
                    //目标库位上的补货记录
                    var diffLocUniqueKeySkuReplenishments = locUniqueKeySkuReplenishment.Where(n => diffLocIds.Contains(n.TO_LOC)).ToList();
                    // The index moves through the stock-up list across all target replenishments.
                    var stockupIndex = 0;
                    // Example: a replenishment with confirmed quantity 8 and excess 0, and
                    // stock-ups A=5 and B=6. A takes 5 and moves, leaving 3. Because i-- repeats
                    // the same replenishment, B is then split: 3 moves and a new record of 3 stays
                    // on the old location.
                    for (int i = 0; i < diffLocUniqueKeySkuReplenishments.Count; i++)
                    {
                        var replenishment = diffLocUniqueKeySkuReplenishments[i];
                        decimal replenishmentQty = replenishment.REP_CONFIRM_QTY.GetValueOrDefault()
                            - replenishment.EXCESS_STOCKUP_QTY.GetValueOrDefault();
                        // A replenishment already used up by earlier stock-ups is skipped.
                        if (replenishmentQty <= 0)
                        {
                           continue;
                        }
                        var stockup = locUniqueKeySkuStockup[stockupIndex];
                        //重新计算出库单备货记录的库位
                        decimal currentReplenishmentQty = Math.Min(replenishmentQty, stockup.STOCKUP_QTY.GetValueOrDefault());
                        // The consumed quantity is added to the loaded replenishment object, and
                        // the recomputation below reads it back.
                        replenishment.EXCESS_STOCKUP_QTY = replenishment.EXCESS_STOCKUP_QTY.GetValueOrDefault() + currentReplenishmentQty;
                        //如果备货数量大于补货数量，拆出补货数量大小备货记录
                        if (stockup.STOCKUP_QTY > currentReplenishmentQty)
                        {
                            // The copy is made before LOC and LPN_ID change, so the remainder
                            // keeps the original location.
                            var oringalStockup = stockup.Map<shipping_stockup_detail, shipping_stockup_detail>();
                            stockup.STOCKUP_QTY = currentReplenishmentQty;
                            oringalStockup.STOCKUP_QTY = oringalStockup.STOCKUP_QTY - currentReplenishmentQty;
                            addList.Add(oringalStockup);
                            //插一条变更耗位的出库单备货明细
                            locUniqueKeySkuStockup.Insert(stockupIndex + 1, oringalStockup);
                        }
                        replenishmentQty = replenishment.REP_CONFIRM_QTY.GetValueOrDefault()
                                    - replenishment.EXCESS_STOCKUP_QTY.GetValueOrDefault();
                        //如果补货数量还存在，重算当前补货
                        if (replenishmentQty > 0)
                        {
                            // If quantity remains, the same replenishment is tried again with the
                            // next stock-up.
                            i--;
                        }
                        stockup.LOC = replenishment.TO_LOC;
                        if (!string.IsNullOrEmpty(stockup.LPN_ID))
                        {
                            //LPN_ID上架的时候为原来的源库位，但是已经不同了，所以需要替换成备货的目标LPN
                            stockup.LPN_ID = replenishment.TO_LPN_ID;
                        }
                        stockupIndex++;
                        // The loop stops once every stock-up of this key has been placed. Any
                        // replenishment not reached is left unchanged.
                        if (stockupIndex == locUniqueKeySkuStockup.Count)
                        {
                            break;
                        }
                    }
                }
            }
            // Moved records are changed in place inside waveStockups, so only the split-off
            // remainders are appended.
            waveStockups.AddRange(addList);
            return waveStockups;
        }

        /// <summary>
        /// The owner's replenishments of these SKUs whose confirmed quantity is not yet all taken
        /// by stock-ups (REP_CONFIRM_QTY above EXCESS_STOCKUP_QTY), which ReCalcLoc moves the
        /// stock-ups onto.
        /// </summary>
        private List<replenishment> GetReplenishments(string ownerId, List<string> skuIds)
        {
            // Null quantities count as 0 in this filter.
            return repo.GetQueryableByQuery<replenishment>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)
                && (n.REP_CONFIRM_QTY ?? 0) > (n.EXCESS_STOCKUP_QTY ?? 0), false).ToList();
        }

        /// <summary>
        /// Works on a copy, so this.traceFields keeps LOC and LPN_ID. Field order is kept, so key
        /// parts line up with the stock-up keys.
        /// </summary>
        private string[] GetRepTraceFields()
        {
            string[] repTraceFields = new string[this.traceFields.Length];
            Array.Copy(traceFields, repTraceFields, repTraceFields.Length);
            for (int i = 0; i < repTraceFields.Length; i++)
            {
                if (repTraceFields[i] == SCM.WMS7.Contract.Common.ColNames.LOC)
                {
                    repTraceFields[i] = "FROM_LOC";
                }
                else if (repTraceFields[i] == SCM.WMS7.Contract.Common.ColNames.LPN_ID)
                {
                    repTraceFields[i] = SCM.WMS7.Contract.Common.ColNames.FROM_LPN_ID;
                }
            }
            return repTraceFields;
        }
        /// <summary>
        /// 获取sku和库位的备货数量
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="locLotUniqueKey"></param>
        /// <returns></returns>
        public decimal GetStockupQty(string skuId, string locLotUniqueKey)
        {
            // Returns 0 for an unknown SKU or key.
            if (!this.stockupedQty.ContainsKey(skuId))
            {
                return 0;
            }
            if (!this.stockupedQty[skuId].ContainsKey(locLotUniqueKey))
            {
                return 0;
            }
            return this.stockupedQty[skuId][locLotUniqueKey];
        }

        /// <summary>
        /// Returns true whenever an entry exists, even if its summed quantity is zero.
        /// </summary>
        public bool HasStockupQty(string skuId, string locLotUniqueKey)
        {
            if (!this.stockupedQty.ContainsKey(skuId))
            {
                return false;
            }
            if (!this.stockupedQty[skuId].ContainsKey(locLotUniqueKey))
            {
                return false;
            }
            return true;

        }
    }
}
