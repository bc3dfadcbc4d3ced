/*
 * Splits a total quantity across distribution detail rows in proportion to each customer's demand,
 * as one strategy built on DistributeStrategyAbstract. CalcDistributeQty groups rows by
 * CUSTOMER_ID and scales each group's ratio through PackUomFromEA. It rounds each share with
 * RoundMode according to Detail.ROUND_MODE, writes DISTRIBUTE_QTY onto the group's rows, and then
 * passes any leftover to SuplusHandle, which places it using the sort chosen by
 * Detail.SURPLUS_HANDLE and SECOND_SURPLUS_HANDLE. Row quantities are finally converted with
 * PackUomToEA, while the returned leftover is not converted. The isRateIncludeDistributed flag,
 * true from construction, decides whether shares use remaining demand or full ORDER_QTY, and
 * IsSupportExceedDistribute from the base class changes the capping, rounding and leftover rules
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    /// <summary>
    /// 按客户比例的分配策略
    /// </summary>
    public class DistributeStrategyByCustomerRate : DistributeStrategyAbstract
    {
        public DistributeStrategyByCustomerRate(DistributeRuleService ruleService)
            : base(ruleService)
        {
            // The ratio basis defaults to remaining demand (ORDER_QTY minus DISTRIBUTED_QTY);
            // SetIncludeDistributed(false) switches it to the full ORDER_QTY.
            this.isRateIncludeDistributed = true;
        }

        public override bool IsSupportSortByOrderDate => false;//设置按订单日期排序为不可用

        /// <summary>
        /// 是否比例包含已分配数量
        /// </summary>
        private Boolean isRateIncludeDistributed;

        /// <summary>
        /// 是否比例包含已分配数量
        /// </summary>
        protected Boolean IsRateIncludeDistributed
        {
            get { return this.isRateIncludeDistributed; }
            set { this.isRateIncludeDistributed = value; }
        }

        /// <summary>
        /// 设置是否比例包含已分配数量
        /// </summary>
        /// <param name="isRateIncludeDistributed"></param>
        public void SetIncludeDistributed(Boolean isRateIncludeDistributed)
        {
            // The flag is read on every CalcDistributeQty call, so the change applies to every
            // later calculation on this instance; the IsRateIncludeDistributed property writes the
            // same field.
            this.isRateIncludeDistributed = isRateIncludeDistributed;
        }

        /// <summary>
        /// 计算分配数量
        /// </summary>
        /// <param name="totalQty"></param>
        /// <param name="packQty"></param>
        /// <param name="list"></param>
        public override Decimal CalcDistributeQty(Decimal totalQty, Decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // suplusQty starts at the full total and shrinks as each customer group takes its
            // share; what is left is returned to the caller in totalQty's units, not converted
            // through PackUomToEA.
            Decimal suplusQty = totalQty; //剩余数量
            Decimal totalRateQty = 0; //总分配比例

            //获取客户分组列表
            IEnumerable<IGrouping<String, DistributeDetailQueryDTO>> groupDatas = list.GroupBy(n => n.CUSTOMER_ID);

            //总需求量以及每组的需求量等于0 则认为该组已经分配完成
            List<DistributeDetailQueryDTO> removeList = new List<DistributeDetailQueryDTO>();

            #region 剔除已经分配完成的记录
            // This runs only without over-allocation: a customer whose rows sum to zero remaining
            // demand (for example rows 5-5 and 3-3) is dropped, so it adds nothing to the ratio
            // total and is not offered leftover in SuplusHandle; a group whose positive and
            // negative remainders cancel out is dropped too.
            if (!this.IsSupportExceedDistribute)
            {
                foreach (IGrouping<String, DistributeDetailQueryDTO> item in groupDatas)
                {
                    if (item.Sum(n => n.ORDER_QTY - n.DISTRIBUTED_QTY) == 0)
                    {
                        removeList.AddRange(item);
                    }
                }
            }
            #endregion

            #region 无需分配的可分配数量记录移除
            if (removeList.Count > 0)
            {
                // The filtered list, not the input, feeds the ratio total, SuplusHandle and the
                // final conversion loop.
                list = list.Where(n => !removeList.Contains(n)).ToList();
            }
            #endregion

            #region 计算分配的总比例数量
            // With the flag on, the ratio uses outstanding demand, so a customer already partly
            // served weighs less; with it off, the ratio uses raw ORDER_QTY. Example: rows A
            // (ORDER 10, DISTRIBUTED 4) and B (ORDER 6, DISTRIBUTED 0) give 12 when on and 16 when
            // off.
            if (this.IsRateIncludeDistributed)
            {
                totalRateQty = list.Sum(n => n.ORDER_QTY - n.DISTRIBUTED_QTY);
            }
            else
            {
                totalRateQty = list.Sum(n => n.ORDER_QTY);
            }

            //总分配比例数量 按包装单位来计算
            Decimal totalPackRateQty = PackUomFromEA(totalRateQty, packQty);
            #endregion

            // A zero or negative total skips allocation entirely: no DISTRIBUTE_QTY is written,
            // SuplusHandle is not called, and totalQty comes back whole. This guard also keeps the
            // share division below from dividing by zero.
            if (totalPackRateQty > 0) //可分配比例大于0的情况 进行分配比例数量
            {
                //获取客户分组列表
                foreach (IGrouping<String, DistributeDetailQueryDTO> item in groupDatas)
                {
                    Decimal currentCustomerRateQty = 0;//当前客户分配比例数量
                    Decimal currentCustomerPackRateQty = 0;//整包装以上当前客户分配比例数量
                    // The group's outstanding demand, clamped to zero below, is kept separately
                    // because it caps the share when over-allocation is off, even when the ratio
                    // uses full ORDER_QTY.
                    currentCustomerPackRateQty = item.Sum(l => l.ORDER_QTY - l.DISTRIBUTED_QTY);

                    if (currentCustomerPackRateQty < 0)
                        currentCustomerPackRateQty = 0;

                    if (this.IsRateIncludeDistributed)
                    {
                        currentCustomerRateQty = currentCustomerPackRateQty;
                    }
                    else
                    {
                        currentCustomerRateQty = item.Sum(l => l.ORDER_QTY);
                    }

                    //当前客户分配比例数量 按包装单位来计算
                    Decimal currentCustomerPackRateQty1 = PackUomFromEA(currentCustomerRateQty, packQty);
                    currentCustomerPackRateQty = PackUomFromEA(currentCustomerPackRateQty, packQty);


                    //当前需分配数量
                    Decimal currentDistributeQty = currentCustomerPackRateQty1 * totalQty / totalPackRateQty;

                    // The share is the group's ratio over the total ratio, times totalQty, then
                    // rounded. Example: totalQty 10 with scaled ratios 1 and 2 (total 3) gives
                    // 3.33 and 6.67; flooring gives 3 and 6 and leaves 1 for SuplusHandle, while
                    // ceiling gives 4 and then 7, which the suplus check below cuts to 6.
                    currentDistributeQty = this.RoundMode(currentDistributeQty); //进行舍取

                    //如果不允许超分配 分配量 如果大于 未分配的总量  将分配量设置为未分配的总量
                    if (!this.IsSupportExceedDistribute && currentDistributeQty > currentCustomerPackRateQty)
                    {
                        // This keeps a customer from receiving more than its outstanding scaled
                        // demand; the excess stays in suplusQty for later groups or for
                        // SuplusHandle.
                        currentDistributeQty = currentCustomerPackRateQty;
                    }

                    //剩余需要分配的量减去已经分配的量
                    //如果 剩余总量大于分配总量
                    if (currentDistributeQty <= suplusQty)
                    {
                        suplusQty -= currentDistributeQty;
                    }
                    else //如果分配总量大于剩余总量，剩余数量要分配的就等于 分配总量
                    {
                        // The last group served may get less than its share because earlier
                        // groups, taken in GroupBy's first-seen customer order, have already used
                        // up the total.
                        currentDistributeQty = suplusQty;
                        suplusQty = 0;
                    }

                    // With over-allocation on, the whole group share overwrites DISTRIBUTE_QTY on
                    // the group's row with the largest ORDER_QTY; OrderByDescending is stable, so
                    // on ties the earliest row in the group wins, and the group's other rows keep
                    // their values.
                    if (this.IsSupportExceedDistribute) //允许超分配
                    {
                        //允许超分配将全部的数量都分配给一条记录 扔给订单数最多的一条记录	
                        item.OrderByDescending(n => n.ORDER_QTY).First().DISTRIBUTE_QTY = currentDistributeQty;
                    }
                    else
                    {
                        //不允许超分配 
                        //现有的需分配量是 全部记录所有的可分配量 如果超出其中一条或多条订单的需求量
                        //则 只将可分配量分配其可分配量 将剩下的部分 扔给下一条记录
                        foreach (DistributeDetailQueryDTO itemSub in item)
                        {
                            //遍历每一条记录 当前可分配量大于已分配量的情况
                            if (itemSub.ORDER_QTY > itemSub.DISTRIBUTED_QTY)
                            {
                                //需求的订单总量 按包装单位来计算
                                Decimal currentOrderRateQty = PackUomFromEA(itemSub.ORDER_QTY - itemSub.DISTRIBUTED_QTY, packQty);

                                //如果当前订单剩余可分配的需求 大于分配比例的量
                                if (currentOrderRateQty > currentDistributeQty)
                                {
                                    //如果大于 这条订单的分配量就等于分配比例
                                    itemSub.DISTRIBUTE_QTY = currentDistributeQty;
                                }
                                else//如果小于 等于，这条订单的分配量 等于 订单所需量，另外的量会顺延到下条订单
                                {
                                    itemSub.DISTRIBUTE_QTY = currentOrderRateQty;
                                }

                                // Example: a group share of 5 over rows with room 3 and 4 gives 3
                                // to the first row and 2 to the second, and the share reaches
                                // zero.
                                currentDistributeQty -= itemSub.DISTRIBUTE_QTY;//所有的分配比例量 要减去已经分配这条订单的比例量
                            }

                            // Once the share reaches zero, the remaining rows of the group are not
                            // visited and keep whatever DISTRIBUTE_QTY they already held.
                            if (currentDistributeQty == 0)
                                break;
                        }
                    }

                    // Later customer groups are not visited once the total is used up, so their
                    // rows receive nothing in this pass.
                    if (suplusQty == 0)//如果 剩余的总量等于0 说明所有的记录已经分配完 无需循环继续
                        break;
                }

                // Leftover from rounding or capping goes to SuplusHandle over the filtered list
                // before the conversion below, so its additions are converted together with the
                // shares.
                suplusQty = SuplusHandle(suplusQty, packQty, list);

                //最后明细的数量还原成原始EA单位的数量
                foreach (DistributeDetailQueryDTO n in list)
                {
                    // Every row of the filtered list is converted, including rows this pass never
                    // wrote to.
                    n.DISTRIBUTE_QTY = PackUomToEA(n.DISTRIBUTE_QTY, packQty);
                }
            }

            return suplusQty;
        }

        /// <summary>
        /// 剩余的量处理 | 将剩余的数量 根据剩余数选择 扔给订单排序为第一个的订单
        /// </summary>
        /// <param name="suplusQty"></param>
        /// <param name="packQty"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private Decimal SuplusHandle(Decimal suplusQty, Decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // Nothing is placed when there is no leftover, no Detail, or no SURPLUS_HANDLE code;
            // an unknown SURPLUS_HANDLE code also returns the leftover untouched.
            if (suplusQty > 0 && this.Detail != null)
            {
                //有剩余处理的情况再进行处理
                if (!String.IsNullOrEmpty(this.Detail.SURPLUS_HANDLE))
                {
                    IOrderedEnumerable<DistributeDetailQueryDTO> orderlist = null;//排序列表

                    // Primary order: "10" sorts by ORDER_PRIOR ascending, "20" by ORDER_QTY
                    // descending, "30" by ORDER_QTY ascending. SECOND_SURPLUS_HANDLE adds a
                    // tie-breaker on CUSTOMER_ID or SHIPPING_ORDER_ID, and an empty or unknown
                    // code adds none.
                    switch (this.Detail.SURPLUS_HANDLE)
                    {
                        case "10":
                            #region 优先级升序
                            if (String.IsNullOrEmpty(this.Detail.SECOND_SURPLUS_HANDLE))
                            {
                                orderlist = list.OrderBy(n => n.ORDER_PRIOR);
                            }
                            else
                            {
                                switch (this.Detail.SECOND_SURPLUS_HANDLE)
                                {
                                    case "10": //客户升序
                                        orderlist = list.OrderBy(n => n.ORDER_PRIOR).ThenBy(b => b.CUSTOMER_ID);
                                        break;
                                    case "20": //客户降序
                                        orderlist = list.OrderBy(n => n.ORDER_PRIOR).ThenByDescending(b => b.CUSTOMER_ID);
                                        break;
                                    case "30": //订单号降序
                                        orderlist = list.OrderBy(n => n.ORDER_PRIOR).ThenByDescending(b => b.SHIPPING_ORDER_ID);
                                        break;
                                    case "40": //订单号升序
                                        orderlist = list.OrderBy(n => n.ORDER_PRIOR).ThenBy(b => b.SHIPPING_ORDER_ID);
                                        break;
                                    default:
                                        orderlist = list.OrderBy(n => n.ORDER_PRIOR);
                                        break;
                                }
                            }
                            #endregion
                            break;
                        case "20":
                            #region 数量降序排序
                            if (String.IsNullOrEmpty(this.Detail.SECOND_SURPLUS_HANDLE))
                            {
                                orderlist = list.OrderByDescending(n => n.ORDER_QTY);
                            }
                            else
                            {
                                switch (this.Detail.SECOND_SURPLUS_HANDLE)
                                {
                                    case "10": //客户升序
                                        orderlist = list.OrderByDescending(n => n.ORDER_QTY).ThenBy(b => b.CUSTOMER_ID);
                                        break;
                                    case "20": //客户降序
                                        orderlist = list.OrderByDescending(n => n.ORDER_QTY).ThenByDescending(b => b.CUSTOMER_ID);
                                        break;
                                    case "30": //订单号降序
                                        orderlist = list.OrderByDescending(n => n.ORDER_QTY).ThenByDescending(b => b.SHIPPING_ORDER_ID);
                                        break;
                                    case "40": //订单号升序
                                        orderlist = list.OrderByDescending(n => n.ORDER_QTY).ThenBy(b => b.SHIPPING_ORDER_ID);
                                        break;
                                    default:
                                        orderlist = list.OrderByDescending(n => n.ORDER_QTY);
                                        break;
                                }
                            }
                            #endregion
                            break;
                        case "30":
                            #region 数量升序排序
                            if (String.IsNullOrEmpty(this.Detail.SECOND_SURPLUS_HANDLE))
                            {
                                orderlist = list.OrderBy(n => n.ORDER_QTY);
                            }
                            else
                            {
                                switch (this.Detail.SECOND_SURPLUS_HANDLE)
                                {
                                    case "10": //客户升序
                                        orderlist = list.OrderBy(n => n.ORDER_QTY).ThenBy(b => b.CUSTOMER_ID);
                                        break;
                                    case "20": //客户降序
                                        orderlist = list.OrderBy(n => n.ORDER_QTY).ThenByDescending(b => b.CUSTOMER_ID);
                                        break;
                                    case "30": //订单号降序
                                        orderlist = list.OrderBy(n => n.ORDER_QTY).ThenByDescending(b => b.SHIPPING_ORDER_ID);
                                        break;
                                    case "40": //订单号升序
                                        orderlist = list.OrderBy(n => n.ORDER_QTY).ThenBy(b => b.SHIPPING_ORDER_ID);
                                        break;
                                    default:
                                        orderlist = list.OrderBy(n => n.ORDER_QTY);
                                        break;
                                }
                            }
                            #endregion
                            break;
                        default:
                            return suplusQty;
                    }


                    //------------------------已经排序完成，开始遍历，扔剩余数量给第一条记录，按剩余的数量 来选择---------------

                    foreach (DistributeDetailQueryDTO n in orderlist)
                    {
                        // Room is the row's outstanding demand, scaled like the shares, and is
                        // compared against the DISTRIBUTE_QTY already written in
                        // CalcDistributeQty.
                        Decimal n_unDistributeQty = PackUomFromEA(n.ORDER_QTY - n.DISTRIBUTED_QTY, packQty);//当前订单行未分配数量 同上逻辑，处理数量 按包装转

                        // With over-allocation on, the first row in sort order that has no
                        // outstanding demand takes the entire leftover and the walk ends; rows
                        // that are exactly full or over are otherwise skipped.
                        if (this.IsSupportExceedDistribute && n_unDistributeQty <= 0) //允许超分配，当前订单行已超分配，也扔进去
                        {
                            n.DISTRIBUTE_QTY = n.DISTRIBUTE_QTY + suplusQty;
                            suplusQty = 0;

                            break;
                        }
                        else if (n_unDistributeQty - n.DISTRIBUTE_QTY > 0 || (!this.IsSupportExceedDistribute && n_unDistributeQty - n.DISTRIBUTE_QTY != 0))//当前订单行的未分配数量 如果和分配数量不相等
                        {
                            // Example: a leftover of 1 and a row with room 5 already holding 3
                            // gives a gap of 2, so the row becomes 4 and the leftover becomes 0.
                            // With a leftover of 3 and the row holding 4, the gap of 1 is filled
                            // to reach 5 and 2 carries over to the next row.
                            if (n_unDistributeQty - n.DISTRIBUTE_QTY > suplusQty)
                            {
                                n.DISTRIBUTE_QTY += suplusQty;
                                suplusQty = 0;
                                break;
                            }
                            else
                            {
                                // When over-allocation is off, lines whose room is negative (already
                                // holding more than their demand) reduce DISTRIBUTE_QTY and add to
                                // suplusQty here.
                                suplusQty -= (n_unDistributeQty - n.DISTRIBUTE_QTY);
                                n.DISTRIBUTE_QTY = n_unDistributeQty;
                            }
                        }
                    }
                }
            }

            // Whatever no row could absorb is returned and becomes CalcDistributeQty's result.
            return suplusQty;
        }

        /// <summary>
        /// 取舍方式处理
        /// </summary>
        /// <param name="qty"></param>
        /// <returns></returns>
        private Decimal RoundMode(Decimal qty)
        {
            // Without Detail or a ROUND_MODE, the raw proportional share is kept, fractions
            // included.
            if (this.Detail != null)
            {
                if (!String.IsNullOrEmpty(this.Detail.ROUND_MODE))
                {
                    // Rounding up under over-allocation is rejected with a BusinessException whose
                    // message comes from the resource key, which aborts the whole calculation.
                    if (this.IsSupportExceedDistribute && this.Detail.ROUND_MODE == "10")
                        throw new BusinessException(C.R("DistributeStrategy_000001"));//允许超分配 不支持取大值

                    // Only the exact code "10" rounds up; every other non-empty code floors.
                    // Example: 6.67 becomes 6, or 7 under "10".
                    if (this.Detail.ROUND_MODE != "10") //向下取舍
                        return Math.Floor(qty);
                    else//向上取舍
                        return Math.Ceiling(qty);
                }
            }

            return qty;
        }

    }


}
