/*
 * Picks whole license plates (LPNs) of inventory for allocation. Init must run first: it groups
 * rows by location and LPN and keeps only plates whose rows are all fully available. It then fills
 * a per-location index, a plate-to-rows map and the plate sequence. Sort may reorder that
 * sequence, and Allocate walks it, taking each plate's full available quantity until the
 * completion check says stop.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.Allocate
{
    public class AllocateLpnInvProcessor
    {
        /// <summary>
        /// Rows of each plate, oldest receipt first; it uses the same plate objects as the sequence
        /// and the location index.
        /// </summary>
        Dictionary<AllocateLpnInvInfo, List<vinventory>> lpnInvs;
        /// <summary>
        /// Order in which Allocate visits plates; Init sets it and Sort replaces it.
        /// </summary>
        List<AllocateLpnInvInfo> lpnIdSeqs;

        Dictionary<string, List<AllocateLpnInvInfo>> locLpnInv;


        public void Init(List<vinventory> invs)
        {
            locLpnInv = new Dictionary<string, List<AllocateLpnInvInfo>>();
            lpnInvs = new Dictionary<AllocateLpnInvInfo, List<vinventory>>();
            // The Select lambda fills both dictionaries as a side effect, so they are only
            // populated because ToList forces it to run.
            lpnIdSeqs = invs.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID)))
                .GroupBy(n => new { n.LOC, n.LPN_ID })
                .Where(n =>
                    IsNoUsed(n)).Select(n =>
                {
                    var lpnInv = new AllocateLpnInvInfo { Loc = n.Key.LOC, LpnId = n.Key.LPN_ID };

                    if (!locLpnInv.ContainsKey(lpnInv.Loc))
                    {
                        locLpnInv.Add(lpnInv.Loc, new List<AllocateLpnInvInfo>());
                    }

                    locLpnInv[lpnInv.Loc].Add(lpnInv);

                    lpnInvs.Add(lpnInv, n.OrderBy(o => o.RECEIPT_DATE).ToList());
                    return lpnInv;
                }).ToList();
        }

        public List<AllocateLpnInvInfo> GetLpnInv(string loc)
        {
            if (!locLpnInv.ContainsKey(loc))
            {
                return new List<AllocateLpnInvInfo>();
            }
            return locLpnInv[loc];
        }

        /// <summary>
        /// 对库存排序
        /// </summary>
        public void Sort(IAllocateLpnSort sort)
        {
            lpnIdSeqs = sort.Sort(lpnIdSeqs);
        }

        public List<vinventory> GetVinventories(AllocateLpnInvInfo lpnInv)
        {
            if (!lpnInvs.ContainsKey(lpnInv))
            {
                return new List<vinventory>();
            }
            return lpnInvs[lpnInv];
        }

        private bool IsNoUsed(IGrouping<object, vinventory> n)
        {
            // A plate is kept only if no row has any quantity already taken: a row with INV_QTY 10
            // and AVAILABLE_QTY 8 drops the whole plate.
            return !n.Any(a => a.AVAILABLE_QTY != a.INV_QTY);
        }

        /// <summary>
        /// 分配库存
        /// </summary>
        public List<AllocateLpnInvResult> Allocate(IAllocateLpnComplete complete, IAllocateLpnFilter filter = null)
        {
            var result = new List<AllocateLpnInvResult>();
            foreach (var item in lpnIdSeqs)
            {
                var modelResults = lpnInvs[item];

                if (modelResults.Count == 0)
                {
                    continue;
                }

                if (filter != null && !filter.IsCanAllocate(item.Loc, item.LpnId, modelResults))
                {
                    continue;
                }

                //分配的结果
                var lpnNums = lpnInvs[item].Select(n => new AllocateLpnInvResult { Inv = n, Qty = n.AVAILABLE_QTY.Value }).ToList();

                //是否完成了 Lpn的分配
                var isComplete = complete.IsComplete(item.Loc, item.LpnId, lpnNums);

                // Completion was checked before this plate was recorded, yet the plate is still
                // added, so the plate that meets the need is included before the loop stops.
                result.AddRange(lpnNums);

                complete.AddResult(item.Loc, item.LpnId, lpnNums);

                if (isComplete)
                {
                    break;
                }
            }
            return result;
        }

    }
}
