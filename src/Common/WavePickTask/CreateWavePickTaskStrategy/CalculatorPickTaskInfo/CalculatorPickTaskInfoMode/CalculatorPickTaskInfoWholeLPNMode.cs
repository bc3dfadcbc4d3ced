/*
 * Builds whole-LPN pick tasks. Only storage-location inventory that carries an LPN and is fully
 * available is accepted, and an LPN spread over several rows is handled through one representative
 * row. SortInvs fills the state that Calculator reads: invLpnGroups and locGroupMap. SortInvs must
 * therefore run before Calculator, and Reset clears the LPN state. Sorting merges lots that share
 * a grouping key, then orders double, single and other locations by how full each LPN's pallet is,
 * keeping outside stock ahead of inside stock. Calculator assigns an LPN's quantity to waiting
 * demands in whole cases: to one demand if it can, otherwise split over several.
 */
using System;
using Quantum.Framework;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.WmsRequest;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using SCM.Contract.WMS7.Resource;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public class CalculatorPickTaskInfoWholeLpnMode : CalculatorPickTaskInfoModeAbstrator
    {
        /// <summary>
        /// For each two-location group key, the outside and inside rows found by SortInvs.
        /// Calculator holds back inside rows while the outside list still has entries, and removes
        /// outside rows from the list as they are assigned.
        /// </summary>
        private Dictionary<string, Tuple<List<vinventory>, List<vinventory>>> locGroupMap;
        /// <summary>
        /// Maps the first row of each kept multi-row LPN to all of its rows, including itself. Only
        /// that first row stays in the sorted list, and its quantity stands for the whole LPN.
        /// </summary>
        private Dictionary<vinventory, List<vinventory>> invLpnGroups;
        /// <summary>
        /// LOC plus LPN keys of LPNs with at least one row that failed IsValidInv; SortInvs drops
        /// every row of such an LPN.
        /// </summary>
        private List<string> invalidLpnIds;

        public CalculatorPickTaskInfoWholeLpnMode(IWmsWorkContext unity) : base(unity)
        {
        }

        public override CalculatorGroup Group => CalculatorGroup.WholeCase;

        public override bool IsFollowInvSortRule => true;

        protected override WavePickTaskMode Mode => WavePickTaskMode.WholeLpn;

        public override void Reset()
        {
            base.Reset();
            // locGroupMap is not cleared here; it is instead rebuilt at the start of each
            // SortInvs.
            invLpnGroups = new Dictionary<vinventory, List<vinventory>>();
            invalidLpnIds = new List<string>();
        }

        /// <summary>
        /// LPN整件，LPN需要存储库存全部为整箱，并且库存可用量等于库存量
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        protected override bool IsValidInv(vinventory inv)
        {
            // When GetCaseQty throws a BusinessException, the row is rejected before its LPN can
            // be recorded as invalid.
            try
            {
                GetCaseQty(inv.PACK_ID);
            }
            catch (BusinessException)
            {
                return false;
            }
            var loc = GetLoc(inv.LOC);
            var result =    inv.AVAILABLE_QTY > 0 && inv.INV_QTY == inv.AVAILABLE_QTY &&
                            loc.LOC_USAGE_SC == "StorageLoc" && !string.IsNullOrEmpty(inv.LPN_ID.GetRealString());
            // A storage-location LPN row that fails only the quantity checks marks its whole LPN
            // invalid, so SortInvs also removes the LPN's other rows. This only affects rows
            // checked before SortInvs runs.
            if (!result && loc.LOC_USAGE_SC == "StorageLoc" && !string.IsNullOrEmpty(inv.LPN_ID.GetRealString()))
            {
                var lpnKey = GetLpnKey(inv);
                if (!invalidLpnIds.Contains(lpnKey))
                {
                    invalidLpnIds.Add(lpnKey);
                }
            }
            return result;
        }

        private string GetLpnKey(vinventory inv)
        {
            // Because LOC is part of the key, the same LPN id at two locations forms two separate
            // groups.
            return (new string[] { inv.LOC, inv.LPN_ID }).GenerateUniqueKey();
        }

        protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            locGroupMap = new Dictionary<string, Tuple<List<vinventory>, List<vinventory>>>();
            //将所有库存按照lpn进行分组（排除WMS内部业务产生的LPNID）
            List<vinventory> newInvs = invs.ToList();
            // Only LPNs with two or more rows are grouped. A single-row LPN stays in the list as
            // an ordinary row and gets no invLpnGroups entry.
            foreach (var invLpnGroup in newInvs.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString())).GroupBy(n => GetLpnKey(n)).Where(n => n.Count() > 1).ToList())
            {
                //某些原因库存状态不适合做整件拣货则解除相关库存最终生成分拨任务
                if (invalidLpnIds.Contains(invLpnGroup.Key))
                {
                    newInvs.RemoveAll(invLpnGroup.ToArray());
                    continue;
                }
                var invLpnGroupList = invLpnGroup.ToList();
                var orgInv = invLpnGroupList.First();
                //根据订单移动光标移动库存量可能发生偏差，如果库存行上多个SKU则移动失败
                if (invLpnGroupList.Select(n => n.PACK_ID).Distinct().ToList().Count() > 1)
                {
                    newInvs.RemoveAll(invLpnGroupList);
                    continue;
                }
                else
                {
                    // Mixed PACK_IDs have already dropped the LPN, so one case quantity holds for
                    // every row of a kept group. For example, rows A, B and C of one LPN leave
                    // only A in newInvs, with invLpnGroups[A] = [A, B, C].
                    invLpnGroups.Add(orgInv, new List<vinventory>(invLpnGroupList));
                    invLpnGroupList.Remove(orgInv);
                    newInvs.RemoveAll(invLpnGroupList);
                }
            }

            List<vinventory> sortedInvs = new List<vinventory>();
            var lots = newInvs.Select(n => n.LOT).Distinct().ToList();
            // Lots with equal receipt and expiry dates, or equal under the configured grouping
            // function when one is set, are ordered together as one lot.
            var sameLotGroups = GetLots(lots).GroupBy(n => Configuration.WholeLpnModeGroupFunc == null ? n.GenerateUniqueKey( "RECEIPT_DATE", "EXPIRE_DATE") : Configuration.WholeLpnModeGroupFunc(n,Sku));
            var sameLotMap = new Dictionary<string, List<string>>();
            foreach (var group in sameLotGroups)
            {
                var lotIds = group.Select(n => n.LOT).ToList();
                foreach(var item in group)
                {
                    // Each lot id maps to the ids of every lot in its group, so lots L1 and L2
                    // sharing both dates both map to [L1, L2].
                    sameLotMap.Add(item.LOT, lotIds);
                }
            }
            // Each round takes the lot group of the first remaining row and appends that group's
            // remaining rows in location order. Groups therefore appear in the order of their
            // first row in the input.
            while (newInvs.Count > 0)
            {
                var lotId = newInvs.First().LOT;
                var sameLotIds = sameLotMap[lotId];
                var sameLotInvs = newInvs.Where(n => sameLotIds.Contains(n.LOT)).ToList();
                // A lone row needs no location ordering and is appended as it is.
                if (sameLotInvs.Count == 1)
                {
                    var inv = sameLotInvs.First();
                    sortedInvs.Add(inv);
                    newInvs.Remove(inv);
                    continue;
                }
                var locs = GetLocs(sameLotInvs.Select(n => n.LOC).Distinct().ToList());
                // Double locations are placed first, then Single, then any other category; within
                // each, rows are ordered by SortInvsByLpnFullLoadRatio.
                var doubleLocations = locs.Where(n => n.LOC_CATEGORY_SC == "Double")
                                         .ToList();
                if (doubleLocations.Count > 0)
                {
                    var sourceDoubleInvs = SortInvsByLpnFullLoadRatio(sameLotInvs, doubleLocations);
                    // Only location groups with two or more double locations in this set get
                    // outside-before-inside ordering. Such a group must have a non-empty key and
                    // exactly two locations, or a BusinessException is thrown.
                    var dbLocGroups = doubleLocations.GroupBy(n => n.LOC_GROUP).Where(n => n.Count() > 1).ToList();
                    if (dbLocGroups.Count > 0)
                    {
                        foreach (var dbLocGroup in dbLocGroups)
                        {
                            var allLocs = dbLocGroup.OrderBy(n => n.PK_LOGICAL_LOC).ToArray();
                            if (string.IsNullOrEmpty(dbLocGroup.Key))
                            {
                                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000039"), string.Join(",", dbLocGroup.Select(n => n.LOC).ToList())));
                            }
                            if (allLocs.Length != 2)
                            {
                                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000040"), string.Join(",", dbLocGroup.Select(n => n.LOC).ToList())));
                            }
                            // The location with the lower PK_LOGICAL_LOC is taken as the outside
                            // one.
                            var outsideLoc = allLocs[0];
                            var insideloc = allLocs[1];
                            var outInvs = sourceDoubleInvs.Where(n => n.LOC == outsideLoc.LOC).ToList();
                            var inInvs = sourceDoubleInvs.Where(n => n.LOC == insideloc.LOC).ToList();
                            // The pair is recorded for Calculator only when both sides hold rows;
                            // otherwise there is nothing to hold back.
                            if (outInvs.Count > 0 && inInvs.Count > 0)
                            {
                                locGroupMap.Add(dbLocGroup.Key, new Tuple<List<vinventory>, List<vinventory>>(outInvs, inInvs));
                            }
                            var lastOutsideLocIndex = sourceDoubleInvs.FindLastIndex(n => n.LOC == outsideLoc.LOC);
                            if (lastOutsideLocIndex < 0)
                            {
                                continue;
                            }
                            // Moves each inside row found before the last outside row to just
                            // after that outside row, until none remains before it. Trace: In1,
                            // Out1, In2, Out2 becomes Out1, In2, Out2, In1, and then Out1, Out2,
                            // In2, In1.
                            while (true)
                            {
                                // FindIndex with start 0 and count lastOutsideLocIndex searches
                                // only the positions before the last outside row.
                                var inInvIndex = sourceDoubleInvs.FindIndex(0, lastOutsideLocIndex, n => n.LOC == insideloc.LOC);
                                if (inInvIndex == -1)
                                {
                                    break;
                                }
                                var outsideInv = sourceDoubleInvs[lastOutsideLocIndex];
                                var insideInv = sourceDoubleInvs[inInvIndex];
                                sourceDoubleInvs.Remove(insideInv);
                                // The index is looked up again because removing the inside row
                                // shifted the outside row one place left.
                                lastOutsideLocIndex = sourceDoubleInvs.IndexOf(outsideInv);
                                sourceDoubleInvs.Insert(lastOutsideLocIndex + 1, insideInv);
                            }
                        }
                    }
                    sortedInvs.AddRange(sourceDoubleInvs);
                }                
                var singleLocations = locs.Where(n => n.LOC_CATEGORY_SC == "Single").ToList();
                if (singleLocations.Count > 0)
                {
                    sortedInvs.AddRange(SortInvsByLpnFullLoadRatio(sameLotInvs, singleLocations));
                }
                // Picks up locations of any other category so their rows are also placed.
                var otherLocations = locs.Where(n => !singleLocations.Contains(n) && !doubleLocations.Contains(n)).ToList();
                if (otherLocations.Count > 0)
                {
                    sortedInvs.AddRange(SortInvsByLpnFullLoadRatio(sameLotInvs, otherLocations));
                }
                // Removing the rows appended so far takes the current group out of newInvs before
                // the next round.
                newInvs.RemoveAll(sortedInvs);
            }
            return sortedInvs;
        }

        /// <summary>
        /// Keeps only the rows at the given locations. Rows at or below the template's
        /// CONTAINER_FULL_LOAD_RATE come first in ascending ratio, then the rest in descending
        /// ratio. With a rate of 0.8, ratios 0.5, 0.9, 0.3 and 1.0 are ordered 0.3, 0.5, 1.0, 0.9.
        /// </summary>
        private List<vinventory> SortInvsByLpnFullLoadRatio(List<vinventory> orgInvs, List<location> locations)
        {
            List<vinventory> sortedInvs = new List<vinventory>();
            var sameTypelocIds = locations.Select(n => n.LOC).ToList();
            var invLpnFullLoadRatioMap = orgInvs.Where(n => sameTypelocIds.Contains(n.LOC)).ToList().ToDictionary(n => n, n => GetLpnFullLoadRatio(n));
            var lpnFullLoadRatioList = invLpnFullLoadRatioMap.Where(n => n.Value <= Template.CONTAINER_FULL_LOAD_RATE).OrderBy(n => n.Value).Select(n => n.Key).ToList();
            var lpnAfterFullLoadRatioList = invLpnFullLoadRatioMap.Where(n => n.Value > Template.CONTAINER_FULL_LOAD_RATE).OrderByDescending(n => n.Value).Select(n => n.Key).ToList();
            sortedInvs.AddRange(lpnFullLoadRatioList);
            sortedInvs.AddRange(lpnAfterFullLoadRatioList);
            return sortedInvs;
        }

        /// <summary>
        /// Computes the LPN's cases divided by one full pallet (PALLET_TI times PALLET_HI cases),
        /// rounded to two places; a missing or non-positive TI or HI throws. Example: 120 units
        /// with a case of 12 is 10 cases, and TI 4 by HI 5 makes 20, giving 0.50.
        /// </summary>
        private decimal GetLpnFullLoadRatio(vinventory inv)
        {
            var packDetail = GetLpnPackDetail(inv.PACK_ID);
            if (!packDetail.PALLET_TI.HasValue || packDetail.PALLET_TI.Value <= 0)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000041"), inv.SKU_ID, C.R("LOC"), inv.LOC, C.R("LOT"), inv.LOT, inv.PACK_ID, C.R("WavePickTask_CreateWavePickTaskStrategy_000042"), packDetail.PALLET_TI));
            }
            if (!packDetail.PALLET_HI.HasValue || packDetail.PALLET_HI.Value <= 0)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000041"), inv.SKU_ID, C.R("LOC"), inv.LOC, C.R("LOT"), inv.LOT, inv.PACK_ID, C.R("WavePickTask_CreateWavePickTaskStrategy_000043"), packDetail.PALLET_HI));
            }
            // A representative row counts the available quantity of its whole LPN.
            var availableQty = invLpnGroups.ContainsKey(inv) ? invLpnGroups[inv].Sum(n => n.AVAILABLE_QTY.GetValueOrDefault()) : inv.AVAILABLE_QTY.GetValueOrDefault();
            return Math.Round(availableQty / GetCaseQty(inv.PACK_ID) / ((decimal)packDetail.PALLET_TI * (decimal)packDetail.PALLET_HI), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Assigns one sorted row, or the LPN it represents, to waiting non-EA demands in whole
        /// cases only. A quantity that is not a whole number of cases gets no task. It tries a
        /// demand equal to the quantity, then one larger than it, then a split over several
        /// demands.
        /// </summary>
        public override void Calculator(vinventory inv)
        {
            List<vinventory> removeOutsideInvs = null;
            locData.Register(inv.LOC);
            var location=locData.GetLocation();
            //库位分组规则（先出后进）
            if(!string.IsNullOrEmpty(location.LOC_GROUP) && locGroupMap.ContainsKey(location.LOC_GROUP))
            {
                var outsideInvs = locGroupMap[location.LOC_GROUP].Item1;
                var insideInvs= locGroupMap[location.LOC_GROUP].Item2;
                // An inside row is skipped while any outside row of its group is still unassigned,
                // so outside stock is picked first. For an outside row, its list is kept so the
                // row can be removed once it is assigned.
                if (insideInvs.Contains(inv) && outsideInvs.Count > 0)
                {
                    return;
                }
                if (outsideInvs.Contains(inv))
                {
                    removeOutsideInvs = outsideInvs;
                }
            }
            //需求优先满足订单需求整箱，再满足订单需求的零散拣货
            decimal totalQty = inv.AVAILABLE_QTY.GetValueOrDefault();
            var multiLot = false;
            if (invLpnGroups.ContainsKey(inv))
            {
                totalQty = invLpnGroups[inv].Sum(n => n.AVAILABLE_QTY.GetValueOrDefault());
                multiLot = true;
            }
            var multiLotWholeCase = false;
            var caseQty = GetCaseQty(inv.PACK_ID);
            if ((totalQty % caseQty) != 0)
            {
                return;
            }
            if (multiLot)
            {
                // Set when the LPN's total is whole cases but some row is not, so the rows' loose
                // remainders must be combined into cases. With a case of 10, rows of 15 and 5 give
                // a total of 20 with two loose fives.
                if (invLpnGroups[inv].Any(n => (n.AVAILABLE_QTY.GetValueOrDefault() % caseQty) != 0))
                {
                    multiLotWholeCase = true;
                }
            }
            // An exact match takes the whole LPN under one task id, as wholeCaseCount case tasks.
            var wait = waitList.FirstOrDefault(n => !n.IsEA && n.SUPLURE_QTY == totalQty);
            if (wait != null)
            {
                string taskId = GenerateTaskId();
                var wholeCaseCount = (totalQty / caseQty);
                if (multiLot)
                {
                    AddMultiLotWholeCasePickTaskToWaitList(inv, caseQty, wait, taskId, wholeCaseCount,multiLotWholeCase);
                }
                else
                {
                    for (int i = 0; i < wholeCaseCount; i++)
                    {
                        AddWholeCasePickTaskToWaitList(wait, inv, caseQty, taskId);
                    }
                }
                RemoveOutsideInvs(removeOutsideInvs, inv);
                return;
            }
            // Otherwise, the first demand larger than the quantity takes all of it.
            wait = waitList.FirstOrDefault(n => !n.IsEA && n.SUPLURE_QTY > totalQty);
            if (wait != null)
            {
                string taskId = GenerateTaskId();
                var wholeCaseCount = (totalQty / caseQty);
                if (multiLot)
                {
                    AddMultiLotWholeCasePickTaskToWaitList(inv, caseQty, wait, taskId, wholeCaseCount, multiLotWholeCase);
                }
                else
                {
                    for (int i = 0; i < wholeCaseCount; i++)
                    {
                        AddWholeCasePickTaskToWaitList(wait, inv, caseQty, taskId);
                    }
                }
                RemoveOutsideInvs(removeOutsideInvs, inv);
                return;
            }
            // Splitting over several demands is not done for LPNs whose rows need combined loose
            // cases.
            if (multiLotWholeCase)
            {
                return;
            }
            var suplureQty = totalQty;
            var dic = new Dictionary<WavePickTaskWaitingList, decimal>();
            // Demands that are already whole cases are filled first, largest first. Later passes
            // take the rest, ordered by smallest loose remainder and then by largest quantity.
            var waits = waitList.Where(n => !n.IsEA && (n.SUPLURE_QTY % caseQty) == 0).OrderByDescending(n => n.SUPLURE_QTY).ToList();
            suplureQty = WholeAssignPickTask(caseQty, suplureQty, dic, waits);
            if (suplureQty > 0)
            {
                waits = waitList.Where(n => !n.IsEA && !dic.ContainsKey(n) && n.SUPLURE_QTY > totalQty).OrderBy(n => n.SUPLURE_QTY % caseQty).ThenByDescending(n => n.SUPLURE_QTY).ToList();
                suplureQty = WholeAssignPickTask(caseQty, suplureQty, dic, waits);
            }
            if (suplureQty > 0)
            {
                waits = waitList.Where(n => !n.IsEA && !dic.ContainsKey(n)).OrderBy(n => n.SUPLURE_QTY % caseQty).ThenByDescending(n => n.SUPLURE_QTY).ToList();
                suplureQty = WholeAssignPickTask(caseQty, suplureQty, dic, waits);
            }

            // Tasks are created only if the whole quantity was placed; otherwise dic is dropped
            // and the row gets no task.
            if (suplureQty == 0)
            {
                string taskId = GenerateTaskId();
                // A representative row passes all rows of its LPN.
                AddMultiWholeCasePickTaskToWaitList(dic, !multiLot ? new List<vinventory>() { inv } : invLpnGroups[inv], caseQty, taskId);
                RemoveOutsideInvs(removeOutsideInvs, inv);
            }
        }

        /// <summary>
        /// Creates one case task per whole case of each row in turn and, when multiLotWholeCase is
        /// set, queues rows that have a loose remainder. The total and every row's whole part are
        /// whole cases, so the queued remainders also sum to whole cases. In that case the rows'
        /// whole cases fall short of wholecaseCount, so every row is visited.
        /// </summary>
        private void AddMultiLotWholeCasePickTaskToWaitList(vinventory inv, decimal caseQty, WavePickTaskWaitingList wait, string taskId, decimal wholecaseCount,bool multiLotWholeCase)
        {
            Queue<vinventory> queue = new Queue<vinventory>();
            var allLpninvs = invLpnGroups[inv];
            int total = 0;
            for (int i = 0; total < wholecaseCount; i++)
            {
                var lpnInv = allLpninvs[i];
                int caseCount = Convert.ToInt32(Math.Floor(lpnInv.AVAILABLE_QTY.GetValueOrDefault() / caseQty));
                if (multiLotWholeCase)
                {
                    if ((lpnInv.AVAILABLE_QTY % caseQty) > 0)
                    {
                        queue.Enqueue(lpnInv);
                    }
                }
                for (int j = 0; j < caseCount; j++)
                {
                    AddWholeCasePickTaskToWaitList(wait, lpnInv, caseQty, taskId);
                    total++;
                }
                // Stops after the last row even if total is still below wholecaseCount, which
                // happens whenever some cases come from loose remainders.
                if (i + 1 >= allLpninvs.Count)
                {
                    break;
                }
            }
            if (queue.Count > 0)
            {
                decimal remainder = 0;
                var invMap = new Dictionary<vinventory, decimal>();
                // Loose parts collect in invMap until they reach one case, which becomes a single
                // task spanning rows. With a case of 10 and rows of 15 and 5, the first row puts 5
                // in invMap. The second row tops it up with 5, a case task is made from both, and
                // remainder returns to 0.
                while (queue.Count > 0)
                {
                    var lpnInv = queue.Dequeue();
                    var looseQty = lpnInv.AVAILABLE_QTY.GetValueOrDefault() % caseQty;
                    if ((looseQty + remainder) >= caseQty)
                    {
                        var akqty = caseQty - remainder;
                        invMap.Add(lpnInv, akqty);
                        AddWholeCasePickTaskToWaitList(wait, invMap, caseQty, taskId);
                        invMap.Clear();
                        // Whatever the current row has left beyond the completed case starts the
                        // next case.
                        remainder = looseQty - akqty;
                        if (remainder > 0)
                        {
                            invMap.Add(lpnInv, remainder);
                        }
                    }
                    else
                    {
                        invMap.Add(lpnInv, looseQty);
                        remainder += looseQty;
                    }
                }
            }
        }

        private void RemoveOutsideInvs(List<vinventory> removeOutsideInvs,vinventory inv)
        {
            // The list is the same object held in locGroupMap. Removing the row here lets that
            // group's inside rows through once all outside rows are assigned.
            if (removeOutsideInvs != null)
            {
                removeOutsideInvs.Remove(inv);
            }
        }

        /// <summary>
        /// Adds to dic up to the whole-case part of each demand, in order, until the quantity is
        /// used up, and returns what is left. suplureQty stays a multiple of caseQty because it
        /// starts as one and only whole-case amounts are taken off. Example with a case of 12 and
        /// 60 to place: a demand of 50 takes 48, leaving 12; a demand of 30 (24 whole) then takes
        /// the last 12.
        /// </summary>
        protected decimal WholeAssignPickTask(decimal caseQty, decimal suplureQty, Dictionary<WavePickTaskWaitingList, decimal> dic, List<WavePickTaskWaitingList> waits)
        {
            foreach (var wait in waits)
            {
                var wholeSuplureQty = wait.SUPLURE_QTY - (wait.SUPLURE_QTY % caseQty);
                if (wholeSuplureQty > suplureQty)
                {
                    if (dic.ContainsKey(wait))
                    {
                        dic[wait] += suplureQty;
                    }
                    else
                    {
                        // A demand smaller than one case still gets an entry, with zero, so later
                        // passes skip it.
                        dic.Add(wait, suplureQty);
                    }
                    suplureQty = 0M;
                }
                else
                {
                    if (dic.ContainsKey(wait))
                    {
                        dic[wait] += wholeSuplureQty;
                    }
                    else
                    {
                        dic.Add(wait, wholeSuplureQty);
                    }
                    suplureQty -= wholeSuplureQty;
                }

                if (suplureQty == 0)
                {
                    break;
                }
            }
            return suplureQty;
        }
    }
}
