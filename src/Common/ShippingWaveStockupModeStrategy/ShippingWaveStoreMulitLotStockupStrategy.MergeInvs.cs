/*
 * Merges each SKU's inventory rows into one row per lot key, built from the stockup rule's tracked
 * fields. It then reserves quantity already claimed by other unfinished stockups and unfinished
 * replenishments. For replenishment still owed at a destination, it adds temporary inventory rows.
 * The caller's dictionary is rewritten in place, and SKUs left with no rows are removed. Lazily
 * built key arrays and per-SKU lookup caches are shared through fields, and the temporary rows are
 * collected in uncompletedRepenishmentInvs.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 按照货主+sku+批次属性合并库存
        /// </summary>
        /// <param name="skuInvs"></param>
        /// <returns></returns>
        Dictionary<string, List<vinventory>> MergeInvs(Dictionary<string, List<vinventory>> skuInvs)
        {
            //不跟踪托盘或者设置不跟踪托盝
            if (!IsTrackLpn && IsNoTrackLpnMergeInvWithLpn)
            {
                // When LPN_ID is not a key field and the virtual switch is on (true by default),
                // the whole job is handed to MergeInvsWithoutLpn, so none of the steps below run
                // on this path.
                return MergeInvsWithoutLpn(skuInvs);
            }

            //如果我们的库存在按工作量分配之前/已经锁定的补货未完成锁定库存则将与其他库存合并（先分配移库自己本身的）
            //0步骤、如果有补货未完成的优先分配，其次再从其他库存分配
            //1步骤、库存合批分配
            #region  0步骤、如果有补货未完成的优先分配，其次再从其他库存分配

            var skuLotFilters = UniqueKeys;

            #region  初始化
            // Reset on every call, so it holds only the temporary replenishment rows created by
            // this merge, summed over all SKUs.
            uncompletedRepenishmentInvs = new List<vinventory>();
            var ownerId = Owner.OWNER_ID;
            // Empty SKUs are only collected here and removed after the loop, because removing
            // entries from skuInvs while enumerating it would throw.
            List<string> needDeleteSkus = new List<string>();
            #endregion

            #region  库存及补货库存合批
            foreach (var skuInvItem in skuInvs)
            {
                var skuId = skuInvItem.Key;
                //库存合批
                var invs = skuInvItem.Value.GroupBy(n => CommonMethod.GenerateUniqueKey(n, skuLotFilters))
                       .Select(n =>
                       {
                           var first = n.First();

                           var invT = new vinventory { OWNER_ID = first.OWNER_ID, SKU_OWNER_ID = first.SKU_OWNER_ID, SKU_ID = first.SKU_ID, SKU_NAME = first.SKU_NAME, SKU_NAME2 = first.SKU_NAME2 };
                           SCM.WMS7.DTO.AutoMapper.Extend(invT, first, string.Empty, false, null, skuLotFilters);

                           // Each quantity is the group total; Sum over nullable decimals ignores
                           // nulls. For example, two rows of the same lot with 5 and 3 available
                           // become one row with 8 available.
                           invT.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY);
                           invT.INV_QTY = n.Sum(m => m.INV_QTY);
                           invT.ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY);
                           invT.PICKED_QTY = n.Sum(m => m.PICKED_QTY);
                           invT.HOLD_QTY = n.Sum(m => m.HOLD_QTY);

                           return Tuple.Create(n.Key, invT);
                       }).ToList();

                // Both lookups are cached per SKU and return null when the SKU has nothing
                // outstanding, hence the null checks below.
                var stockupeds = GetSkuStockupeds(skuId);
                var uncompletedRepeneishments = GetSkuFromUncompletedReplenishments(skuId);

                var notExistInRepInvs = new List<replenishment>();

                //补货未完成的库存锁定（先分配移库自己本身的）
                var newInvs = new List<vinventory>();
                Dictionary<string, decimal> existLotMap = new Dictionary<string, decimal>();
                foreach (var invItem in invs)
                {
                    var inv = invItem.Item2;
                    #region 是否有补货或备货未完成分配到本库存
                    decimal needAllocatedStockUpQty = 0;
                    decimal needAllocatedRepQty = 0;
                    var availableQty = inv.AVAILABLE_QTY ?? 0;

                    // Stockups are grouped by the same UniqueKeys as the inventory, so this
                    // matches the same lot. The ?? applies to the whole difference, so a null
                    // STOCKUP_QTY or PICKED_QTY counts as 0.
                    if (stockupeds != null && stockupeds.ContainsKey(invItem.Item1))
                        needAllocatedStockUpQty = stockupeds[invItem.Item1].Sum(n => n.STOCKUP_QTY - n.PICKED_QTY ?? 0);

                    // Replenishments are keyed by their source fields (FROM_LOC and so on), so
                    // they match the inventory they will be taken from. They are also kept in
                    // notExistInRepInvs so destination rows can be built from them later.
                    if (uncompletedRepeneishments != null && uncompletedRepeneishments.ContainsKey(invItem.Item1))
                    {
                        needAllocatedRepQty = uncompletedRepeneishments[invItem.Item1].Sum(n => n.REP_QTY ?? 0);
                        notExistInRepInvs.AddRange(uncompletedRepeneishments[invItem.Item1]);
                    }

                    // Stockup is reserved first and replenishment second, each capped at what is
                    // still available. Example: with 10 available, 4 for stockup and 8 for
                    // replenishment, stockup leaves 6 available; replenishment then takes all 6,
                    // so ALLOCATED_QTY rises by 10 and AVAILABLE_QTY ends at 0.
                    if (needAllocatedStockUpQty > 0)
                    {
                        if (inv.AVAILABLE_QTY >= needAllocatedStockUpQty)
                        {
                            inv.ALLOCATED_QTY += needAllocatedStockUpQty;
                            inv.AVAILABLE_QTY -= needAllocatedStockUpQty;
                        }
                        else
                        {
                            inv.ALLOCATED_QTY = inv.ALLOCATED_QTY + (inv.AVAILABLE_QTY ?? 0);
                            inv.AVAILABLE_QTY = 0;
                        }
                    }
                    if (needAllocatedRepQty > 0)
                    {
                        if (inv.AVAILABLE_QTY >= needAllocatedRepQty)
                        {
                            inv.ALLOCATED_QTY += needAllocatedRepQty;
                            inv.AVAILABLE_QTY -= needAllocatedRepQty;
                        }
                        else
                        {
                            inv.ALLOCATED_QTY = inv.ALLOCATED_QTY + (inv.AVAILABLE_QTY ?? 0);
                            inv.AVAILABLE_QTY = 0;
                        }
                    }

                    // Uses the available quantity from before the reservations above. Example: 10
                    // available, replenishment 8 and stockup 4 gives 4 > 2, so a shortfall of 2 is
                    // recorded for this key. Keys are unique after grouping, so Add never meets a
                    // duplicate.
                    if (needAllocatedStockUpQty > availableQty - needAllocatedRepQty)//需要从其他备货中分配
                    {
                        existLotMap.Add(invItem.Item1, needAllocatedStockUpQty - (availableQty - needAllocatedRepQty));
                    }
                    #endregion
                }

                #region 未完成补货生成临时库存
                if (notExistInRepInvs.Count > 0)
                {
                    // ToLocUniqueKeys lines up position by position with UniqueKeys, with the
                    // location field taken from TO_LOC. The resulting key can then be looked up in
                    // existLotMap and in the stockup groups.
                    foreach (var n in notExistInRepInvs.GroupBy(n => CommonMethod.GenerateUniqueKey(n, ToLocUniqueKeys)))
                    {
                        var first = n.First();
                        var repQty = n.Sum(n1 => n1.REP_QTY ?? 0);
                        decimal fromStockup = 0.0M;
                        // If a shortfall was recorded, it is subtracted; otherwise outstanding
                        // stockup at this key is subtracted. Example: replenishment 8 with a
                        // recorded shortfall of 2 gives 6.
                        if (existLotMap.ContainsKey(n.Key))
                        {
                            fromStockup = repQty - existLotMap[n.Key];
                        }
                        else
                        {
                            fromStockup = repQty - (stockupeds != null && stockupeds.ContainsKey(n.Key) ? stockupeds[n.Key].Sum(n1 => n1.STOCKUP_QTY - n1.PICKED_QTY ?? 0) : 0.0M);
                        }

                        // A zero or negative remainder creates no row.
                        if (fromStockup > 0)
                        {
                            // The row takes the replenishment's fields but is placed at the
                            // destination location with the source LPN and case. Its whole
                            // quantity counts as available.
                            var adhocInv = WmsAutoMapper.Mapper.Map<replenishment, vinventory>(first);
                            adhocInv.LPN_ID = first.FROM_LPN_ID;
                            adhocInv.CASE_ID = first.FROM_CASE_ID;
                            adhocInv.LOC = first.TO_LOC;

                            adhocInv.INV_QTY = fromStockup;
                            adhocInv.AVAILABLE_QTY = fromStockup;
                            newInvs.Add(adhocInv);
                        }
                    }
                }
                #endregion

                // The SKU's list object is cleared and refilled rather than replaced, so anyone
                // holding it sees the merged rows. Temporary rows come first; merged rows are kept
                // only if AVAILABLE_QTY is above 0, so null or fully reserved rows are dropped.
                skuInvItem.Value.Clear();
                skuInvItem.Value.AddRange(newInvs);
                skuInvItem.Value.AddRange(invs.Select(n => n.Item2).Where(n => n.AVAILABLE_QTY > 0));

                uncompletedRepenishmentInvs.AddRange(newInvs);


                if (skuInvItem.Value.Count == 0)
                {
                    needDeleteSkus.Add(skuId);
                }

            }
            #endregion

            if (needDeleteSkus.Count > 0)
            {
                foreach (var deleteSkuId in needDeleteSkus)
                {
                    skuInvs.Remove(deleteSkuId);
                }
            }
            #endregion
            // The same dictionary instance that was passed in, now modified.
            return skuInvs;
        }

        /// <summary>
        /// Built on first read from the service's stockup track filters, with duplicates removed so
        /// each field appears once in a key. The setter lets a caller supply the fields directly.
        /// </summary>
        string[] UniqueKeys
        {
            get
            {
                if (uniqueKeys == null)
                {
                    var uniqueKeyList = service.StockupRuleTrackFilters.Select(m => m.FIELD_ID).ToList();
                    uniqueKeys = uniqueKeyList.Distinct().ToArray();
                }
                return uniqueKeys;
            }
            set
            {
                uniqueKeys = value;
            }
        }
        /// <summary>
        /// Decides whether MergeInvs takes the path that skips LPN tracking.
        /// </summary>
        bool IsTrackLpn
        {
            get
            {
                return UniqueKeys.Contains("LPN_ID");
            }
        }
        /// <summary>
        /// 托盘是否混批
        /// </summary>
        protected virtual bool IsNoTrackLpnMergeInvWithLpn
        {
            // True unless a subclass overrides it.
            get { return true; }
        }
        /// <summary>
        /// Both source and destination key arrays are built together the first time either one is
        /// read.
        /// </summary>
        string[] FromLocUniqueKeys
        {
            get
            {
                if (fromLocUniqueKeys == null || toLocUniqueKeys == null)
                {
                    SetReplenishmentUniqueKey();
                }
                return fromLocUniqueKeys;
            }
        }
        string[] ToLocUniqueKeys
        {
            get
            {
                if (fromLocUniqueKeys == null || toLocUniqueKeys == null)
                {
                    SetReplenishmentUniqueKey();
                }
                return toLocUniqueKeys;
            }
        }
        /// <summary>
        /// 是否按换装分配(混箱)
        /// </summary>
        protected virtual bool IsDistributeByUom
        {
            get { return false; }
        }
        /// <summary>
        /// 补货预先锁定库存
        /// </summary>
        protected virtual bool IsReplenishmentPreAllocated
        {
            get { return true; }
        }

        /// <summary>
        /// Copies UniqueKeys and swaps in replenishment field names. Example: [SKU_ID, LOC, LPN_ID]
        /// gives [SKU_ID, FROM_LOC, FROM_LPN_ID] and [SKU_ID, TO_LOC, FROM_LPN_ID]. LOC must be
        /// among the keys, because index -1 would throw. Both arrays use the source LPN and case
        /// fields, which matches how temporary rows are filled.
        /// </summary>
        void SetReplenishmentUniqueKey()
        {
            var locIndex = Array.IndexOf(UniqueKeys, "LOC");
            var lpnIndex = Array.IndexOf(UniqueKeys, "LPN_ID");
            var caseIndex = Array.IndexOf(UniqueKeys, "CASE_ID");

            fromLocUniqueKeys = new string[UniqueKeys.Length];
            toLocUniqueKeys = new string[UniqueKeys.Length];
            UniqueKeys.CopyTo(fromLocUniqueKeys, 0);
            UniqueKeys.CopyTo(toLocUniqueKeys, 0);
            fromLocUniqueKeys[locIndex] = "FROM_LOC";
            toLocUniqueKeys[locIndex] = "TO_LOC";
            if (lpnIndex >= 0)
            {
                fromLocUniqueKeys[lpnIndex] = "FROM_LPN_ID";
                toLocUniqueKeys[lpnIndex] = "FROM_LPN_ID";
            }
            if (caseIndex >= 0)
            {
                fromLocUniqueKeys[caseIndex] = "FROM_CASE_ID";
                toLocUniqueKeys[caseIndex] = "FROM_CASE_ID";
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="skuId"></param>
        /// <returns></returns>
        Dictionary<string, shipping_stockup_detail[]> GetSkuStockupeds(string skuId)
        {
            // Caches the grouping per SKU, storing null when there are no stockups so the check is
            // not repeated. Groups use UniqueKeys so they line up with merged inventory keys.
            if (!otherSkuUnCompletedStockups.ContainsKey(skuId))
            {
                otherSkuUnCompletedStockups.Add(skuId, otherUnCompletedStockups.ContainsKey(skuId) ? otherUnCompletedStockups[skuId].GroupBy(n => CommonMethod.GenerateUniqueKey(n, UniqueKeys)).ToDictionary(n => n.Key, n => n.ToArray()) : null);
            }
            return otherSkuUnCompletedStockups[skuId];
        }
        Dictionary<string, shipping_stockup_detail[]> GetSkuLocStockupeds(string skuId, string loc)
        {
            // Uses the same cache as the per-SKU lookup, keyed by a combined SKU and location key.
            var key = CommonMethod.GenerateUniqueKey(skuId, loc);
            if (!otherSkuUnCompletedStockups.ContainsKey(key))
            {
                otherSkuUnCompletedStockups.Add(key, otherUnCompletedStockups.ContainsKey(key) ? otherUnCompletedStockups[key].GroupBy(n => CommonMethod.GenerateUniqueKey(n, UniqueKeys)).ToDictionary(n => n.Key, n => n.ToArray()) : null);

            }
            return otherSkuUnCompletedStockups[key];
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="skuId"></param>
        /// <returns></returns>
        Dictionary<string, replenishment[]> GetSkuFromUncompletedReplenishments(string skuId)
        {
            // Groups use FromLocUniqueKeys so they match inventory at the source location. A null
            // entry is cached when the SKU has no unfinished replenishments.
            if (!skuUncompletedSkuReplenishments.ContainsKey(skuId))
            {
                skuUncompletedSkuReplenishments.Add(skuId, unCompletedSkuReplenishments.ContainsKey(skuId) ? unCompletedSkuReplenishments[skuId].GroupBy(n => CommonMethod.GenerateUniqueKey(n, FromLocUniqueKeys)).ToDictionary(n => n.Key, n => n.ToArray()) : null);
            }
            return skuUncompletedSkuReplenishments[skuId];
        }
        /// <summary>
        /// A direct lookup with no grouping or caching; it returns null when the SKU has no
        /// unfinished replenishments.
        /// </summary>
        List<replenishment> GetSkuUncompletedReplenishments(string skuId)
        {
            if (unCompletedSkuReplenishments.ContainsKey(skuId))
            {
                return unCompletedSkuReplenishments[skuId];
            }
            else
            {
                return null;
            }
        }
    }

}
