/*
 * Condenses each SKU's inventory rows into one row per location and tracking key, or one row per
 * location and LPN where a storage location holds several LPNs for a SKU that has replenishment
 * settings. It then deducts the quantity that open replenishment tasks and outstanding stock-up
 * details already claim. Replenishment tasks that move stock into another location become extra
 * inventory rows at that target, reduced by whatever the target still owes. MergeInvsWithoutLpn
 * rewrites the caller's lists in place, drops SKUs left with no rows and rebuilds the
 * uncompletedRepenishmentInvs field, so callers should read that field only after it returns.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.LocationManage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        #region MyRegion
        /// <summary>Registers the locations with the location cache, so later reads come from it.</summary>
        private void CacheLocInfo(List<string> locIds)
        {
            // The cache is resolved from the container on each call; MergeInvsWithoutLpn registers
            // every location of the batch here before it asks LocationService about any of them.
            unity.Resolve<CacheLocationData>().RegisterIds(locIds);
        }

        /// <summary>The same for the locations of the stock being merged.</summary>
        private void CacheInvLocInfo(List<string> locIds) => CacheLocInfo(locIds);

        /// <summary>
        /// Mutates skuInvs (SKU id to inventory rows) and returns the same dictionary, in which
        /// every remaining row has AVAILABLE_QTY above zero. Throws BusinessException when a
        /// location that allows one LPN holds several, when a location carries two tracking keys,
        /// or when stock-up or replenishment quantities cannot be matched to LPNs.
        /// </summary>
        private Dictionary<string, List<vinventory>> MergeInvsWithoutLpn(Dictionary<string, List<vinventory>> skuInvs)
        {
            // Read once and used for the per-SKU replenishment settings lookup below.
            string ownerId = Owner.OWNER_ID;
            List<string> needRemoveInvSkus = new List<string>();
            // Locations of all SKUs are collected up front so they are registered in one call
            // before the grouping below queries LocationService row by row.
            List<string> locs = skuInvs.SelectMany(n => n.Value).Select(n => n.LOC).Distinct().ToList();//获取订单每个sku占用库存的货位

            CacheInvLocInfo(locs);

            var locationService = unity.Resolve<LocationService>();
            var cacheLocationData = unity.Resolve<CacheLocationData>();

            // Reset on every call, then filled with the replenishment-derived rows of every SKU,
            // not only the last one.
            uncompletedRepenishmentInvs = new List<vinventory>();
            foreach (var skuInv in skuInvs)
            {
                string currentSku = skuInv.Key;

                var skuReporStockups = this.ownerInfo.GetSkuReplenishment(ownerId, currentSku);
                // True only when the owner has at least one replenishment setting for this SKU; it
                // gates both the multi-LPN check and every replenishment deduction below.
                bool hasSkuRep = skuReporStockups != null && skuReporStockups.Count > 0;

                //未完成的补货任务
                List<replenishment> uncompletedReps = GetSkuUncompletedReplenishments(currentSku);

                // Filled as a side effect of the GroupBy key selector, which only runs when the
                // ToList at the end of the chain enumerates; it is read only after that.
                List<string> multiLpnLocs = new List<string>();//货位有多个库存时，记录该货位
                //获取合并库存信息:
                //按照货位,LPN,库存唯一编码合并库存
                var invMappings = skuInv.Value.
                    GroupBy(n =>
                    {
                        //判断该库位是否有托盘限制
                        bool hasStorgLocLpnLimit = locationService.IsStorgLoc(n.LOC);
                        // Without replenishment settings HasMulitLpn is never queried and stays
                        // false, so all LPNs at a location merge into one row.
                        bool hasMulitLpn = false;
                        if (hasSkuRep)
                        {
                            hasMulitLpn = locationService.HasMulitLpn(n.LOC);
                        }
                        // Only storage locations that also report several LPNs get LPN-level
                        // handling later; each location is recorded once.
                        if ((hasStorgLocLpnLimit & hasMulitLpn) && !multiLpnLocs.Contains(n.LOC))
                        {
                            multiLpnLocs.Add(n.LOC);
                        }

                        // The LPN stays in the key only for multi-LPN storage locations of a SKU
                        // with replenishment; elsewhere it is DataNull.TheNull. For example, rows
                        // at L1 with LPN A qty 10 and LPN B qty 5 and the same unique key merge
                        // into one row of 15.
                        return new
                        {
                            LOC = n.LOC,
                            LPN_ID = hasSkuRep & hasStorgLocLpnLimit & hasMulitLpn ? n.LPN_ID : DataNull.TheNull,
                            IsStorgLoc = hasStorgLocLpnLimit,
                            HasMulitLpn = hasMulitLpn,
                            UniqueKey = CommonMethod.GenerateUniqueKey(n, uniqueKeys)
                        };
                    })
                    .Select(n =>
                    {
                        string lpnId = n.Key.LPN_ID;

                        // A storage location that is not multi-LPN, for a SKU with replenishment,
                        // must hold one LPN, which becomes the merged row's LPN; rows with LPNs A
                        // and B there throw.
                        if (n.Key.IsStorgLoc && hasSkuRep && !n.Key.HasMulitLpn)
                        {
                            //货位托盘个数限制
                            var lpnIds = n.Select(m => m.LPN_ID).Distinct().ToArray();
                            if (lpnIds.Length > 1)
                            {
                                throw new BusinessException(C.R("货位" + n.Key.LOC + "存在多个LPN[" + lpnIds.Plain() + "],请检查货位托盘个数限制"));
                            }
                            lpnId = lpnIds[0];
                        }

                        // The first row supplies the identity fields; since UniqueKey is part of
                        // the group key, copying the unique-key fields from it holds for the whole
                        // group.
                        var inv = n.First();

                        var newInv = new vinventory()
                        {
                            OWNER_ID = inv.OWNER_ID,
                            SKU_OWNER_ID = inv.SKU_OWNER_ID,
                            SKU_ID = inv.SKU_ID,
                            SKU_NAME = inv.SKU_NAME,
                            SKU_NAME2 = inv.SKU_NAME2,
                            LPN_ID = lpnId,
                            LOC = n.Key.LOC
                        };
                        SCM.WMS7.DTO.AutoMapper.Extend(newInv, inv, includeFields: uniqueKeys);

                        // Each quantity column is the sum over the group, so merged rows keep the
                        // totals of their source rows.
                        newInv.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY);
                        newInv.INV_QTY = n.Sum(m => m.INV_QTY);
                        newInv.ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY);
                        newInv.PICKED_QTY = n.Sum(m => m.PICKED_QTY);
                        newInv.HOLD_QTY = n.Sum(m => m.HOLD_QTY);

                        return new
                        {
                            Key = n.Key,
                            Inv = newInv
                        };
                    }).ToList();

                //发生移库补货后的库存,需要记录库存,并且保证下次出库对同一货位的补货LPN做补货任务匹配
                Dictionary<string, List<vinventory>> repLocInvs = null;

                // Location to the LPNs that outstanding stock-up claims; these LPNs are later kept
                // out of replenishment matching and charged in full as stock-up.
                Dictionary<string, List<string>> repInvStockupLpns = new Dictionary<string, List<string>>();

                //记录自动补货库存匹配
                Dictionary<string, Dictionary<string, string>> locMultiLpnRepAutoMatch = new Dictionary<string, Dictionary<string, string>>();

                //存储区有多个LPN需要特殊处理
                if (multiLpnLocs.Count > 0)
                {
                    // Only multi-LPN locations that ended with more than one merged row need
                    // LPN-level matching; a single row is handled by the plain deduction later.
                    repLocInvs = invMappings.Where(n => multiLpnLocs.Contains(n.Key.LOC)).GroupBy(n => n.Key.LOC).Where(n => n.Count() > 1).ToDictionary(n => n.Key, n => n.Select(m => m.Inv).ToList());
                    //特殊处理存储区上架LPN在补货任务和库存中一一对应

                    foreach (var locInv in repLocInvs)
                    {
                        var currentLoc = locInv.Key; //当前做特殊处理的货位

                        List<object> fromLocReps = null; //获取当前货位补货任务
                        if (uncompletedReps != null)
                        {
                            // Open replenishment tasks from this location, one entry per
                            // FROM_LPN_ID with its total REP_QTY, in ascending quantity so smaller
                            // tasks are matched first in the quantity pass below.
                            fromLocReps = uncompletedReps.Where(n => n.FROM_LOC == currentLoc)
                        .GroupBy(n => n.FROM_LPN_ID)
                        .Select(n => new
                        {
                            LPN_ID = n.Key,
                            REP_QTY = n.Sum(m => m.REP_QTY.GetValueOrDefault())
                        })
                        .OrderBy(n => n.REP_QTY).Cast<object>().ToList();

                            if (!locMultiLpnRepAutoMatch.ContainsKey(currentLoc))
                            {
                                locMultiLpnRepAutoMatch.Add(currentLoc, new Dictionary<string, string>());
                            }
                            var remveFromLocReps = new List<object>();
                            foreach (var fromLocRep in fromLocReps)
                            {
                                // First pass: a task whose source LPN still exists here claims
                                // that same LPN, so key and value in the map are equal.
                                var matchInv = locInv.Value.FirstOrDefault(n => n.LPN_ID == (fromLocRep as dynamic).LPN_ID);
                                if (matchInv != null)
                                {
                                    locMultiLpnRepAutoMatch[currentLoc].Add(matchInv.LPN_ID, matchInv.LPN_ID);
                                    remveFromLocReps.Add(fromLocRep);
                                }
                            }
                            // Matched tasks are dropped so that only unmatched tasks reach the
                            // quantity matching further down.
                            fromLocReps.RemoveAll(remveFromLocReps);
                        }

                        //处理备货详细
                        Dictionary<string, shipping_stockup_detail[]> locStockupedDetails = GetSkuLocStockupeds(currentSku, currentLoc);
                        // Stock-up matching is skipped when GetSkuLocStockupeds returns null for
                        // this SKU and location.
                        if (locStockupedDetails != null)
                        {
                            // Outstanding quantity per wave and customer is the sum of STOCKUP_QTY
                            // minus PICKED_QTY; details of 30 stocked with 10 picked and of 20
                            // stocked give 40.
                            var locStockupedDetailQty = locStockupedDetails.SelectMany(n => n.Value).GroupBy(n => new
                            {
                                WAVE_ID = n.WAVE_ID,
                                CUSTOMER_ID = n.CUSTOMER_ID,
                            }).Select(n => n.Sum(m => m.STOCKUP_QTY - m.PICKED_QTY).GetValueOrDefault()).ToArray();

                            //根据备货任务备货
                            List<string> stockupedLpns = new List<string>();
                            List<string> repLpns = new List<string>();
                            if (locMultiLpnRepAutoMatch.ContainsKey(currentLoc))
                            {
                                repLpns.AddRange(locMultiLpnRepAutoMatch[currentLoc].Keys);//筛选掉匹配的补货LPN,从未匹配的补货LPN开始备货
                            }
                            var notStockupedQty = new List<decimal>();
                            foreach (var lpnQty in locStockupedDetailQty)
                            {
                                // Each outstanding quantity first takes an unused LPN whose
                                // available quantity equals it exactly, skipping LPNs already held
                                // by replenishment. With outstanding 40 and 20 against LPNs of 20,
                                // 20 and 40, the 40 takes the 40 LPN and the 20 takes the first 20
                                // LPN.
                                var matchInv = locInv.Value.FirstOrDefault(n => n.AVAILABLE_QTY == lpnQty && !stockupedLpns.Contains(n.LPN_ID) && !repLpns.Contains(n.LPN_ID));
                                if (matchInv == null)
                                {
                                    notStockupedQty.Add(lpnQty);
                                }
                                else
                                {
                                    stockupedLpns.Add(matchInv.LPN_ID);
                                }
                            }

                            foreach (var lpnQty in notStockupedQty)
                            {
                                var lLqty = lpnQty;
                                while (lLqty > decimal.Zero)
                                {
                                    // Fallback: take unused pallets whose quantity divides the
                                    // stock-up quantity. For example, 40 is covered by two pallets
                                    // of 20. The divisibility test uses the remaining quantity, and
                                    // the loop runs until the remainder reaches zero.
                                    var exact = locInv.Value.FirstOrDefault(n => n.AVAILABLE_QTY > 0 && lLqty % n.AVAILABLE_QTY == 0 && !stockupedLpns.Contains(n.LPN_ID) && !repLpns.Contains(n.LPN_ID));
                                    if (exact == null)
                                    {
                                        // Reached when no unused LPN with positive quantity
                                        // divides the remaining quantity, which aborts the whole
                                        // merge.
                                        throw new BusinessException(C.R(string.Format("货位{0}整托盘备货[{1}]不能匹配对应的库存", currentLoc, lpnQty)));
                                    }
                                    lLqty -= exact.AVAILABLE_QTY.GetValueOrDefault();
                                    stockupedLpns.Add(exact.LPN_ID);
                                }
                            }
                            // Each location appears once in repLocInvs, so this key is added at
                            // most once.
                            repInvStockupLpns.Add(currentLoc, stockupedLpns);
                        }

                        if (fromLocReps != null)
                        {
                            //当未匹配时根据备货
                            if (!locMultiLpnRepAutoMatch.ContainsKey(currentLoc))
                            {
                                locMultiLpnRepAutoMatch.Add(currentLoc, new Dictionary<string, string>());
                            }

                            // LPNs claimed by stock-up are excluded from replenishment matching;
                            // without stock-up details the list is empty.
                            List<string> locStockupedMap = repInvStockupLpns.ContainsKey(currentLoc) ? repInvStockupLpns[currentLoc] : new List<string>();

                            while (fromLocReps.Count > 0)
                            {
                                dynamic fromLocRep = fromLocReps.First();
                                // Unmatched tasks take an unused LPN of exactly their quantity,
                                // else the smallest larger one; a task of 15 against unused LPNs
                                // of 10, 20 and 30 takes the 20.
                                var matchInv = locInv.Value.FirstOrDefault(n => n.AVAILABLE_QTY == (fromLocRep as dynamic).REP_QTY && !locMultiLpnRepAutoMatch[currentLoc].ContainsKey(n.LPN_ID) && !locStockupedMap.Contains(n.LPN_ID));

                                if (matchInv == null)
                                {
                                    matchInv = locInv.Value
                                    .Where(n => n.AVAILABLE_QTY > (fromLocRep as dynamic).REP_QTY && !locMultiLpnRepAutoMatch[currentLoc].ContainsKey(n.LPN_ID) && !locStockupedMap.Contains(n.LPN_ID)).OrderBy(n => n.AVAILABLE_QTY).FirstOrDefault();
                                }

                                if (matchInv == null)
                                {
                                    throw new BusinessException(C.R(string.Format("货位{0}托盘[{1}]补货任务不能匹配对应的库存", currentLoc, fromLocRep.LPN_ID)));
                                }

                                // The key is the inventory LPN and the value the task's
                                // FROM_LPN_ID, which the deduction loop uses to sum that task's
                                // REP_QTY against the inventory row.
                                locMultiLpnRepAutoMatch[currentLoc].Add(matchInv.LPN_ID, fromLocRep.LPN_ID);
                                // The loop ends because every pass either removes the first task
                                // or throws.
                                fromLocReps.Remove(fromLocRep);
                            }
                        }
                    }
                }

                // Tasks gathered here become target-location inventory afterwards; for split
                // locations each location's tasks are added once even though it has several rows.
                List<replenishment> uncompletedRepsInv = new List<replenishment>();

                //拆分可备货库存
                List<vinventory> partialReplenishmentInvs = new List<vinventory>();
                List<string> partialLpns = new List<string>();
                Dictionary<string, decimal> locReplenishmentOutOfInv = new Dictionary<string, decimal>();//库存不足以补货记录库存需求,必须由上层调用操作执行补货成功才可以
                Dictionary<string, string> locInvUniqueKeyMapping = new Dictionary<string, string>();
                foreach (var invKey in invMappings)
                {
                    // A location may carry one tracking key only; the first key seen is kept and
                    // any different key at the same location throws.
                    if (locInvUniqueKeyMapping.ContainsKey(invKey.Key.LOC) && locInvUniqueKeyMapping[invKey.Key.LOC] != invKey.Key.UniqueKey)
                    {
                        throw new BusinessException(C.R("货位" + invKey.Key.LOC + "存在多个追踪批次[" + invKey.Key.UniqueKey + "]"));
                    }
                    if (!locInvUniqueKeyMapping.ContainsKey(invKey.Key.LOC))
                    {
                        locInvUniqueKeyMapping.Add(invKey.Key.LOC, invKey.Key.UniqueKey);
                    }

                    var inv = invKey.Inv;
                    decimal invAdjust = 0; //备货占用量
                    decimal repQty = 0; //补货占用量

                    // The available quantity before any deduction, used later to measure the
                    // stock-up shortfall.
                    decimal remaintInvAvailableQty = inv.AVAILABLE_QTY.GetValueOrDefault();

                    var stockupedLocs = GetSkuLocStockupeds(currentSku, inv.LOC);

                    // By default the outstanding stock-up for this location and key is charged;
                    // split locations override it below.
                    if (stockupedLocs != null && stockupedLocs.ContainsKey(invKey.Key.UniqueKey))
                    {
                        //备货任务详细重新计算可分配库存
                        decimal? stockupQty = stockupedLocs[invKey.Key.UniqueKey].Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
                        invAdjust = stockupQty.GetValueOrDefault();
                    }

                    replenishment[] reps = null;

                    if (invKey.Key.IsStorgLoc & hasSkuRep)
                    {
                        if (uncompletedReps != null)
                        {
                            reps = uncompletedReps.Where(n => n.FROM_LOC == inv.LOC).ToArray();
                            if (!invKey.Key.HasMulitLpn || repLocInvs == null || !repLocInvs.ContainsKey(inv.LOC) || !uncompletedRepsInv.Any(n => n.FROM_LOC == inv.LOC))
                            {
                                //在需要拆分库存的货位reps只能加入一次
                                uncompletedRepsInv.AddRange(reps);
                            }

                            if (invKey.Key.HasMulitLpn && repLocInvs != null && repLocInvs.ContainsKey(inv.LOC))
                            {
                                // At a split location, an auto-matched LPN is charged only its
                                // matched task's quantity and no stock-up; an LPN claimed by
                                // stock-up is charged its full quantity; any other LPN is charged
                                // nothing.
                                if (locMultiLpnRepAutoMatch.ContainsKey(inv.LOC) && locMultiLpnRepAutoMatch[inv.LOC].ContainsKey(inv.LPN_ID))
                                {
                                    //存在自动匹配
                                    repQty = reps.Where(n => n.FROM_LPN_ID == locMultiLpnRepAutoMatch[inv.LOC][inv.LPN_ID]).Sum(n => n.REP_QTY).GetValueOrDefault();
                                    invAdjust = 0;
                                }
                                else if (repInvStockupLpns.ContainsKey(inv.LOC) && repInvStockupLpns[inv.LOC].Contains(inv.LPN_ID))
                                {
                                    invAdjust = inv.AVAILABLE_QTY.GetValueOrDefault();
                                }
                                else
                                {
                                    invAdjust = 0;
                                }
                            }
                            else
                            {
                                // Without LPN splitting, all tasks from the location are charged
                                // to its single merged row.
                                repQty = reps.Sum(n => n.REP_QTY).GetValueOrDefault();
                            }
                        }
                        else if (invKey.Key.HasMulitLpn && repLocInvs != null && repLocInvs.ContainsKey(inv.LOC))
                        {
                            if (repInvStockupLpns.ContainsKey(inv.LOC) && repInvStockupLpns[inv.LOC].Contains(inv.LPN_ID))
                            {
                                invAdjust = inv.AVAILABLE_QTY.GetValueOrDefault();
                            }
                            else
                            {
                                invAdjust = 0;
                            }
                        }
                    }

                    // Replenishment is deducted first, capped at the available quantity; with 100
                    // available and repQty 30, available becomes 70 and allocated grows by 30.
                    if (repQty > decimal.Zero)
                    {
                        //补货部分占用库存
                        if (inv.AVAILABLE_QTY >= repQty)
                        {
                            inv.ALLOCATED_QTY += repQty;
                            inv.AVAILABLE_QTY -= repQty;
                        }
                        else
                        {
                            inv.ALLOCATED_QTY += inv.AVAILABLE_QTY.GetValueOrDefault();
                            inv.AVAILABLE_QTY = 0;
                        }
                    }

                    // Stock-up is deducted from what remains, again capped; continuing the
                    // example, invAdjust 80 allocates the last 70 and leaves available at 0.
                    if (invAdjust > decimal.Zero)
                    {
                        //备货部分占用库存
                        if (inv.AVAILABLE_QTY > 0)
                        {
                            if (inv.AVAILABLE_QTY >= invAdjust)
                            {
                                inv.ALLOCATED_QTY += invAdjust;
                                inv.AVAILABLE_QTY -= invAdjust;
                            }
                            else
                            {
                                inv.ALLOCATED_QTY += inv.AVAILABLE_QTY.GetValueOrDefault();
                                inv.AVAILABLE_QTY = 0;
                            }
                        }
                    }

                    // The shortfall is measured against the quantity before the replenishment
                    // deduction, so the example above records nothing, while 50 available with
                    // invAdjust 80 records 30 for the location.
                    if (invAdjust > remaintInvAvailableQty)
                    {
                        locReplenishmentOutOfInv.Add(invKey.Key.LOC, invAdjust - remaintInvAvailableQty);
                    }
                }

                //补货产生的移库行为,如果此次发生部分移库情况,需要上层处理追加补货任务
                if (uncompletedRepsInv.Count > 0)
                {
                    //拆分组合库存
                    //将补货任务转化为库存
                    foreach (var changedInvRep in uncompletedRepsInv.GroupBy(n => n.TO_LOC))
                    {
                        // Tasks are grouped by target location and tracking key; the first task of
                        // each group supplies the fields of the new row.
                        foreach (var changedInvRepByLoc in changedInvRep.GroupBy(n => CommonMethod.GenerateUniqueKey(n, UniqueKeys)))
                        {
                            //暂时保留数据,在需要重新补货是使用
                            var changedInvRepIns = changedInvRepByLoc.First(); //固定同一个入库货位追踪批次一致
                            var lpnReduce = changedInvRepByLoc.Sum(n => n.REP_QTY).GetValueOrDefault(); // 库存变更量;

                            decimal repRed = 0.0M;

                            // If the target location has a recorded shortfall, the moved quantity
                            // minus that shortfall remains; a task of 50 into a location short by
                            // 30 leaves 20. Otherwise the target's outstanding stock-up for the
                            // key is subtracted.
                            if (locReplenishmentOutOfInv.ContainsKey(changedInvRep.Key))
                            {
                                repRed = lpnReduce - locReplenishmentOutOfInv[changedInvRep.Key];
                            }
                            else
                            {
                                //移动的库存为未备货库存
                                var toLocStockups = GetSkuLocStockupeds(currentSku, changedInvRepIns.TO_LOC);
                                decimal toLocStockupQty = 0;
                                if (toLocStockups != null && toLocStockups.ContainsKey(changedInvRepByLoc.Key))
                                {
                                    var stockupQty = toLocStockups[changedInvRepByLoc.Key].Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
                                    toLocStockupQty = stockupQty.GetValueOrDefault();
                                }
                                repRed = lpnReduce - toLocStockupQty;
                            }

                            // A remainder of zero or less adds no row.
                            if (repRed > 0)
                            {
                                //变改后剩余的库存
                                var repInv = WmsAutoMapper.Mapper.Map<vinventory>(changedInvRepIns);
                                repInv.LPN_ID = changedInvRepIns.FROM_LPN_ID; //其实添加的是补货所产生的移库
                                repInv.CASE_ID = changedInvRepIns.FROM_CASE_ID;
                                repInv.LOC = changedInvRepIns.TO_LOC;
                                repInv.INV_QTY = repRed;
                                repInv.AVAILABLE_QTY = repRed;
                                //添加移动的库存
                                partialReplenishmentInvs.Add(repInv);
                            }
                        }
                    }
                }

                // The list is cleared and refilled rather than replaced, so the list instance the
                // caller holds sees the result; merged rows with no available quantity drop out.
                skuInv.Value.Clear();
                skuInv.Value.AddRange(partialReplenishmentInvs);
                skuInv.Value.AddRange(invMappings.Select(n => n.Inv).Where(n => n.AVAILABLE_QTY > 0));

                // Collected across SKUs for the caller, which handles partial moves by adding
                // replenishment tasks.
                uncompletedRepenishmentInvs.AddRange(partialReplenishmentInvs);

                if (skuInv.Value.Count == 0)
                {
                    needRemoveInvSkus.Add(currentSku);
                }
            }

            // SKUs are removed after the loop because removing dictionary entries while
            // enumerating it throws InvalidOperationException.
            if (needRemoveInvSkus.Count > 0)
            {
                foreach (var sku in needRemoveInvSkus)
                {
                    skuInvs.Remove(sku);
                }
            }

            return skuInvs;
        }
        #endregion
    }
}
