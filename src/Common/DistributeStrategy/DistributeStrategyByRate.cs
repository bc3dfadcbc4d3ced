/*
 * Splits a selected total quantity across the open line items of a batch of documents, in
 * proportion to each line's undistributed remainder (ORDER_QTY minus DISTRIBUTED_QTY).
 * CalcDistributeQty works in the unit given by packQty. It converts each remainder with
 * PackUomFromEA, gives each line a share that RoundMode rounds and that is capped at the line's
 * remainder, and passes any leftover to SuplusHandle, which tops up lines in a configured order.
 * Every DISTRIBUTE_QTY is then converted back with PackUomToEA. Rounding and leftover behaviour
 * both come from the inherited Detail settings; results are written into the passed list, and the
 * unplaced amount is returned.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    /// <summary>
    /// 批量单据按比例分配
    /// </summary>
    public class DistributeStrategyByRate : DistributeStrategyAbstract
    {
        /// <summary>
        /// Only forwards the rule service to the base class; Detail, which the rounding and
        /// leftover steps read, is not declared in this class.
        /// </summary>
        public DistributeStrategyByRate(DistributeRuleService ruleService)
            : base(ruleService)
        {

        }

        /// <summary>
        /// 计算批量单据的分配数量
        /// </summary>
        /// <param name="totalQty">本次勾选的总量</param>
        /// <param name="packQty">目标的包装单位</param>       
        /// <param name="list">批量单据的行项目</param>
        /// <returns>返回多余量，如果最小比例仍不满足修改后的行项目量，则需要将多余总量存入最小比例的行项目中</returns>
        public override decimal CalcDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            //剩余量            
            decimal surplusQty = totalQty;
            //行项目总量（以输入的包装单位）
            decimal totalDetailQty = PackUomFromEA(list.Sum(n => n.ORDER_QTY - n.DISTRIBUTED_QTY), packQty);

            // When the lines have nothing left to distribute (a sum of zero or less), no
            // DISTRIBUTE_QTY is written and the whole totalQty is returned as leftover; this guard
            // also keeps the share calculation below from dividing by zero.
            if (totalDetailQty > 0)
            {
                foreach (var item in list)
                {
                    decimal detailQty = PackUomFromEA(item.ORDER_QTY - item.DISTRIBUTED_QTY, packQty);
                    //以输入的包装单位比较
                    decimal detailSubtotal = detailQty * totalQty / totalDetailQty;

                    // Example: totalQty 5 over remainders 3, 3 and 4 (total 10) gives raw shares
                    // 1.5, 1.5 and 2, which become 2, 2 and 2 with ceiling rounding and 1, 1 and 2
                    // with floor rounding.
                    detailSubtotal = RoundMode(detailSubtotal);

                    // Ceiling rounding can push a share above the line's own remainder, so the
                    // share is capped at that remainder.
                    if (detailSubtotal > detailQty)
                    {
                        detailSubtotal = detailQty;
                    }

                    // Shares are granted in list order while the running surplus lasts; in the
                    // ceiling example the third line finds only 1 left, takes it and the loop
                    // stops, so any later lines get nothing from this loop.
                    if (detailSubtotal <= surplusQty)
                    {
                        surplusQty = surplusQty - detailSubtotal;
                        item.DISTRIBUTE_QTY = detailSubtotal;
                    }
                    else
                    {
                        item.DISTRIBUTE_QTY = surplusQty;
                        surplusQty = 0;
                        break;
                    }
                }

                // In the floor example 1 unit is left over and passed here; whatever SuplusHandle
                // still cannot place becomes this method's return value.
                surplusQty = SuplusHandle(surplusQty, packQty, list);
                // The conversion back runs over every line, including lines the first loop never
                // reached, because SuplusHandle may have raised any of them.
                foreach (var item in list)
                {
                    item.DISTRIBUTE_QTY = PackUomToEA(item.DISTRIBUTE_QTY, packQty);
                }
            }

            return surplusQty;
        }

        /// <summary>
        /// 处理多余量
        /// </summary>
        /// <param name="suplusQty">多余量</param>
        /// <param name="packQty">包装单位</param>
        /// <param name="list">行项目</param>        
        private decimal SuplusHandle(decimal suplusQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // Leftover is redistributed only when there is some, Detail is present and a
            // SURPLUS_HANDLE code is set; otherwise the amount is returned unchanged.
            if (suplusQty > 0 && Detail != null && !string.IsNullOrEmpty(Detail.SURPLUS_HANDLE))
            {
                IOrderedEnumerable<DistributeDetailQueryDTO> orderedList;
                // The primary code picks the fill order: 10 by ORDER_PRIOR ascending, 20 by
                // ORDER_QTY descending and 30 by ORDER_QTY ascending; any other code returns
                // without changes. SECOND_SURPLUS_HANDLE adds a tie-breaker: 10 and 20 sort
                // CUSTOMER_ID ascending and descending, 30 and 40 sort SHIPPING_ORDER_ID
                // descending and ascending. An empty or unknown code adds none, so tied lines keep
                // their list order because LINQ ordering is stable.
                switch (Detail.SURPLUS_HANDLE)
                {
                    //按优先级正序
                    case "10":
                        if (string.IsNullOrEmpty(Detail.SECOND_SURPLUS_HANDLE))
                        {
                            orderedList = list.OrderBy(n => n.ORDER_PRIOR);
                            // This break leaves the outer switch, which skips the tie-breaker
                            // switch entirely.
                            break;
                        }
                        switch (Detail.SECOND_SURPLUS_HANDLE)
                        {
                            //按客户正序
                            case "10":
                                orderedList = list.OrderBy(n => n.ORDER_PRIOR)
                                                            .ThenBy(b => b.CUSTOMER_ID);
                                break;
                            //按客户逆序
                            case "20":
                                orderedList = list.OrderBy(n => n.ORDER_PRIOR)
                                                            .ThenByDescending(b => b.CUSTOMER_ID);
                                break;
                            //按出库单号逆序
                            case "30":
                                orderedList = list.OrderBy(n => n.ORDER_PRIOR)
                                                            .ThenByDescending(b => b.SHIPPING_ORDER_ID);
                                break;
                            //按出库单号正序
                            case "40":
                                orderedList = list.OrderBy(n => n.ORDER_PRIOR)
                                                            .ThenBy(b => b.SHIPPING_ORDER_ID);
                                break;
                            default:
                                orderedList = list.OrderBy(n => n.ORDER_PRIOR);
                                break;
                        }
                        break;

                    //按原始单据数量(逆序)
                    case "20":
                        if (string.IsNullOrEmpty(Detail.SECOND_SURPLUS_HANDLE))
                        {
                            orderedList = list.OrderByDescending(n => n.ORDER_QTY);
                            break;
                        }

                        switch (Detail.SECOND_SURPLUS_HANDLE)
                        {
                            //按客户正序
                            case "10":
                                orderedList = list.OrderByDescending(n => n.ORDER_QTY)
                                                            .ThenBy(b => b.CUSTOMER_ID);
                                break;
                            //按客户逆序
                            case "20":
                                orderedList = list.OrderByDescending(n => n.ORDER_QTY)
                                                            .ThenByDescending(b => b.CUSTOMER_ID);
                                break;
                            //按出库单号逆序
                            case "30":
                                orderedList = list.OrderByDescending(n => n.ORDER_QTY)
                                                             .ThenByDescending(b => b.SHIPPING_ORDER_ID);
                                break;
                            //按出库单号正序
                            case "40":
                                orderedList = list.OrderByDescending(n => n.ORDER_QTY)
                                                            .ThenBy(b => b.SHIPPING_ORDER_ID);
                                break;
                            default:
                                orderedList = list.OrderByDescending(n => n.ORDER_QTY);
                                break;
                        }

                        break;

                    //按原始单据数量(正序)
                    case "30":
                        if (string.IsNullOrEmpty(Detail.SECOND_SURPLUS_HANDLE))
                        {
                            orderedList = list.OrderBy(n => n.ORDER_QTY);
                            break;
                        }

                        switch (Detail.SECOND_SURPLUS_HANDLE)
                        {
                            //按客户正序
                            case "10":
                                orderedList = list.OrderBy(n => n.ORDER_QTY)
                                                            .ThenBy(b => b.CUSTOMER_ID);
                                break;
                            //按客户逆序
                            case "20":
                                orderedList = list.OrderBy(n => n.ORDER_QTY)
                                                            .ThenByDescending(b => b.CUSTOMER_ID);
                                break;
                            //按出库单号逆序
                            case "30":
                                orderedList = list.OrderBy(n => n.ORDER_QTY)
                                                            .ThenByDescending(b => b.SHIPPING_ORDER_ID);
                                break;
                            //按出库单号正序
                            case "40":
                                orderedList = list.OrderBy(n => n.ORDER_QTY)
                                                            .ThenBy(b => b.SHIPPING_ORDER_ID);
                                break;
                            default:
                                orderedList = list.OrderBy(n => n.ORDER_QTY);
                                break;
                        }
                        break;

                    default:
                        return suplusQty;
                }

                // Each line, taken in the chosen order, is filled up to its converted remainder,
                // so no line ends above what it still has open.
                foreach (var item in orderedList)
                {
                    //行项目未分配可用量
                    decimal surplusDiscardableQty = PackUomFromEA(item.ORDER_QTY - item.DISTRIBUTED_QTY, packQty);

                    // A line already holding its whole remainder has no room and is skipped.
                    if ((surplusDiscardableQty - item.DISTRIBUTE_QTY) == 0)
                    {
                        continue;
                    }

                    // If the line's gap exceeds the leftover, all of the leftover goes to this
                    // line and the loop ends; otherwise the gap is filled and the rest moves on.
                    // Example: with leftover 3, a line with remainder 3 holding 1 has a gap of 2
                    // and is filled to 3, leaving 1; the next line has a gap of 2, which exceeds
                    // 1, so it receives that 1 and the leftover becomes 0.
                    if ((surplusDiscardableQty - item.DISTRIBUTE_QTY) > suplusQty)
                    {
                        item.DISTRIBUTE_QTY += suplusQty;
                        suplusQty = 0;
                        break;
                    }
                    else
                    {
                        suplusQty -= (surplusDiscardableQty - item.DISTRIBUTE_QTY);
                        item.DISTRIBUTE_QTY = surplusDiscardableQty;
                    }
                }
            }

            // The result is non-zero only when every line was filled to its remainder with
            // leftover still unplaced, or when no fill rule applied.
            return suplusQty;
        }

        /// <summary>
        /// 小数的进位模式
        /// </summary>
        private decimal RoundMode(decimal qty)
        {
            // Without Detail or a ROUND_MODE, the share stays fractional. Code 10 rounds up, and
            // any other non-empty code rounds down; for example, 1.5 becomes 2 or 1.
            if (Detail != null && !string.IsNullOrEmpty(Detail.ROUND_MODE))
            {
                switch (Detail.ROUND_MODE)
                {
                    //向上取整 
                    case "10":
                        return Math.Ceiling(qty);

                    //向下取整 
                    default:
                        return Math.Floor(qty);
                }
            }

            return qty;
        }
    }
}
