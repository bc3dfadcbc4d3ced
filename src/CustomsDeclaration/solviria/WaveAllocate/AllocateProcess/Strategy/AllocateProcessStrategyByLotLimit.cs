/*
 * Allocates one SKU's stock date by date, oldest product date first, trying to give each line its
 * whole quantity from one date's stock. For each date it keeps the rows and lines that pass the
 * customer limit and groups the lines by waiting quantity. It then picks a line matching the stock
 * exactly, else a pair summing to it, else the largest lines that still fit. Rows and lines are
 * lowered in place, so later dates only see what is left.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy
{
    /// <summary>
    /// 策略類別：依照批號限制進行分配
    /// </summary>
    public class AllocateProcessStrategyByLotLimit : AllocateProcessStrategyBase
    {
        private IAllocateProcessStrategy strategy;

        public AllocateProcessStrategyByLotLimit(CacheLocationData locationData) 
            : base(locationData)
        { }

        public override Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> Calculator(ProductDateInvData rangeData, List<WaveOrderDistributeInfo> data)
        {
            Reset();

            var currResult = new Dictionary<WaveOrderDistributeInfo, AllocateProcessResult>();

            foreach (var pd in rangeData.ProductDates)
            {
                // Rows with no stock left, including rows drained on earlier dates, are dropped,
                // and a date with no rows is skipped.
                var invs = rangeData.ProductDataInvs[pd]
                    .Where(n => n.AVAILABLE_QTY > 0)
                    .ToList();

                if (invs.Count == 0)
                    continue;

                // 取得派工資料
                var orderDatas = data
                    .Where(n => n.WAIT_DISTRIBUTE_QTY > 0)
                    .ToList();

                var tmpOrderDatas = new List<WaveOrderDistributeInfo>();
                var tmpInvs = new List<Model.Models.vinventory>();
                foreach (var inv in invs)
                {
                    foreach (var order in orderDatas)
                    {
                        // Each row and line pair is checked on its own; a row or line joins the
                        // lists if any of its pairings passes, and filling later draws on all the
                        // kept rows.
                        if (invLimit != null)
                        {
                            var invLimitResult = invLimit.GetLimitDatas(inv.SKU_ID, inv, new List<WaveOrderDistributeInfo> { order });
                            if (invLimitResult == null || invLimitResult.Any() == false)
                            {
                                continue;
                            }
                        }

                        if (tmpOrderDatas.Contains(order) == false)
                            tmpOrderDatas.Add(order);

                        if (tmpInvs.Contains(inv) == false)
                            tmpInvs.Add(inv);
                    }
                }

                if(tmpOrderDatas.Any() && tmpInvs.Any())
                {
                    var qtyData = BuildQtyData(tmpOrderDatas);

                    CalcAllcateDatas(currResult, qtyData, tmpInvs, tmpOrderDatas);

                    // Stops once the lines taken for this date have nothing left waiting;
                    // otherwise the next date is tried.
                    if (IsCalculatorResultComplete(tmpOrderDatas) && tmpOrderDatas.All(n => n.WAIT_DISTRIBUTE_QTY == 0))
                        break;
                }
            }
            return currResult;
        }

        private QtyData BuildQtyData(List<WaveOrderDistributeInfo> data)
        {
            // Groups lines by waiting quantity: lines waiting 2, 2 and 8 give Data {2: [a, b], 8:
            // [c]} and Qtys [2, 8] in ascending order; the counts in dict serve only to collect
            // the keys.
            var dict = new Dictionary<decimal, int>();
            var mapData = new Dictionary<decimal, List<WaveOrderDistributeInfo>>();
            foreach (var d in data)
            {
                var qty = d.WAIT_DISTRIBUTE_QTY;
                if (dict.ContainsKey(qty) == false)
                {
                    dict.Add(qty, 0);
                    mapData.Add(qty, new List<WaveOrderDistributeInfo> { });
                }

                dict[qty]++;
                mapData[qty].Add(d);
            }
            return new QtyData
            {
                Data = mapData,
                Qtys = dict.Keys.OrderBy(n => n).ToList()
            }; 
        }

        private void CalcAllcateDatas(Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> currResult, QtyData qtyData, List<Model.Models.vinventory> invs, List<WaveOrderDistributeInfo> data)
        {
            // Null quantities cannot reach this point, because only rows above zero were kept.
            var totalInvQty = invs.Sum(n => n.AVAILABLE_QTY.Value);

            // A line waiting exactly the total takes all of the date's stock; the last line in
            // that group is the one chosen.
            if (IsMatchQty(qtyData, totalInvQty))
            {
                AddAllocateResult(currResult, qtyData, invs, totalInvQty);
                return;
            }

            while (totalInvQty > 0 && qtyData.Qtys.Count > 0)     // 直到找到符合的值，否則一直遞減
            {
                var matchDs = MatchTwoQty(totalInvQty, qtyData, data);

                if (matchDs.Count > 0)
                {
                    totalInvQty -= matchDs.Sum(n => n.WAIT_DISTRIBUTE_QTY);
                    foreach (var d in matchDs)
                    {
                        AddAllocateResult(d, currResult, qtyData, invs);
                    }
                    // After a pair is placed the loop exits, even if stock remains.
                    break;
                }

                // 找不到符合之單品批號 與 複合批號 
                var usedQty = ReduceMaxQtyAsPossible(totalInvQty, currResult, qtyData, invs);
                // A result of 0 means no remaining quantity fits in the stock.
                if (usedQty == 0) break;

                totalInvQty -= usedQty;
            }
        }

        private bool IsMatchQty(QtyData qtyData, decimal availableQty)
        {
            if (qtyData.Data.ContainsKey(availableQty))             // 質控要求是庫存多少  代表要平均分配出去
            {                                                 
                return true;            // 找到  表示可以出單品批號 也表示可以出複批
            }
            return false;
        }

        // 找到 兩量相等   或是   一量加上另一量達到=此面庫存
        private List<WaveOrderDistributeInfo> MatchTwoQty(decimal totalInvQty, QtyData qtyData, List<WaveOrderDistributeInfo> data)
        {
            foreach (var d in data)
            {
                var qty = d.WAIT_DISTRIBUTE_QTY;
                // Lines already filled in this run wait 0 and are skipped, so only lines still in
                // qtyData are paired.
                if (qty == 0) continue;

                var otherQty = totalInvQty - qty;
                if (qtyData.Data.ContainsKey(otherQty))  // 迭帶後的剩餘庫存 恰好存在另一個派工筆數 相同
                {
                    // A line may pair with its own quantity only when another line has it too:
                    // with stock 4 and lines a and b waiting 2, d is a and First picks b.
                    if (otherQty != qty || qtyData.Data[qty].Count > 1)  // 但有可能 此派工筆數相同 且 迭帶後與剩餘出貨剛好相同  
                    {                                                    // 例如：派工六筆 2 2 2 2 8 12  原庫存 means EX:14->10->6  則先找2,2;  
                        return new List<WaveOrderDistributeInfo> { d, qtyData.Data[otherQty].First(n => n != d) };
                    }
                }
            }
            return new List<WaveOrderDistributeInfo>();
        }

        // 如果 找不到任何量 則找較大者 但不能大於剩餘出貨量 取較大者
        private decimal ReduceMaxQtyAsPossible(decimal totalInvQty, Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> currResult, QtyData qtyData, List<Model.Models.vinventory> invs)
        {
            // Even the smallest remaining quantity is larger than the stock.
            if (qtyData.Qtys.First() > totalInvQty) return 0;

            // Scans from the largest quantity down, so the first one that fits is the largest;
            // this also catches a quantity equal to the stock, which the loop does not recheck
            // through IsMatchQty.
            for (var i = qtyData.Qtys.Count - 1; i >= 0; i--)   // 先利用庫存量逼近多的派工
            {
                var minQty = qtyData.Qtys[i];
                if (minQty <= totalInvQty)
                {
                    AddAllocateResult(currResult, qtyData, invs, minQty);

                    return minQty;          // 如果剩餘出貨量 大於 qty  才可以做 以免零覺頭或超打
                }
            }
            return 0;       // 已經無法分配
        }

        private void AddAllocateResult(Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> currResult, QtyData qtyData, List<Model.Models.vinventory> invs, decimal allocatedQty)
        {
            // Takes the last line of the group; the callers only pass quantities that are present
            // as keys.
            var d = qtyData.Data[allocatedQty].Last();
            AddAllocateResult(d, currResult, qtyData, invs);
        }

        private void AddAllocateResult(WaveOrderDistributeInfo d, Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> currResult, QtyData qtyData, List<Model.Models.vinventory> invs)
        {
            var ds = qtyData.Data[d.WAIT_DISTRIBUTE_QTY];
            // The key is read before the loop lowers WAIT_DISTRIBUTE_QTY. An emptied group is
            // removed from both Data and Qtys, so later lookups and Qtys.First only see live
            // quantities.
            var key = d.WAIT_DISTRIBUTE_QTY;
            ds.Remove(d);
            if (ds.Count == 0)
            {
                qtyData.Data.Remove(key);
                qtyData.Qtys.Remove(key);
            }

            var waitQty = key;
            // Fills the line from the rows in list order and records one entry per row used: a
            // line waiting 7 with rows holding 4 and 5 takes 4 and then 3, leaving 0 and 2.
            foreach (var inv in invs)
            {
                if (waitQty == 0) break;
                if (inv.AVAILABLE_QTY == 0) continue;

                var currInvAllcatedQty = Math.Min(waitQty, inv.AVAILABLE_QTY.Value);
                inv.AVAILABLE_QTY -= currInvAllcatedQty;

                d.WAIT_DISTRIBUTE_QTY -= currInvAllcatedQty;
                waitQty -= currInvAllcatedQty;

                AddAllocateResult(currResult, inv, d, currInvAllcatedQty);
            }

            AddCompletedResult(d);
        }

        /// <summary>
        /// Data and Qtys change together: a quantity is in Qtys only while its line list in Data is
        /// not empty.
        /// </summary>
        private class QtyData
        {
            public Dictionary<decimal, List<WaveOrderDistributeInfo>> Data { get; set; }
            public List<decimal> Qtys { get; set; }
        }
    }
}
