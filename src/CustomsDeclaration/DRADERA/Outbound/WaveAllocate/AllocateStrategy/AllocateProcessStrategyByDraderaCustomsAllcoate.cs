/*
 * Wave-allocation strategy that spreads available inventory across wave order lines and then tops
 * up the last line by whole cases. Calculator walks inventory rows that have stock, skipping rows
 * at locations flagged by IsPCN or not IsCanShipping. It subtracts allocations from
 * inv.AVAILABLE_QTY, adds them to orderInfo.WAIT_DISTRIBUTE_QTY and records them through
 * AddAllocateResult. CalculatorCanAllocateInfo then reads the cases recorded in CurrResult and
 * raises the last order line's ORDER_QTY by their unit count. It also allocates further stock to
 * that line. Both steps change the inventory and order objects passed in.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy;
using SCM.WMS7.Model.Models;
using SCM.WMS7.NetInvokeApi.Service.TransportOrder;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using Quantum.FrameWorkCore.AutofacDependency.Autofac;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.Outbound.WaveAllocate.AllocateStrategy
{
    /// <summary>
    /// 昆明进境清关
    /// </summary>
    public class AllocateProcessStrategyByDraderaCustomsAllcoate : AllocateProcessStrategyBase
    {
        /// <summary>
        /// Source of the SKU user-defined fields. SKU_UDF1 supplies the per-case quantity.
        /// </summary>
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService;

        public override void Calculator(List<vinventory> invDatas, List<WaveOrderDistributeInfo> data)
        {
            // With no inventory, or none with AVAILABLE_QTY above zero, the method returns before
            // Reset and before the case top-up.
            if (invDatas == null || !invDatas.Any() || !invDatas.Any(a => a.AVAILABLE_QTY > 0))
            {
                return;
            }

            Reset();

            // Only order lines that IsCalculatorResultComplete reports as unfinished take part. A
            // null list, or one where every line is complete, ends the call without the case
            // top-up.
            List<WaveOrderDistributeInfo> dataNoComplete = data?.Where(n => !IsCalculatorResultComplete(n)).ToList();
            if (dataNoComplete == null || !dataNoComplete.Any())
            {
                return;
            }

            //昆明进境清关-以箱分配

            //先分配商品优先, 再箱分配
            foreach (vinventory inv in invDatas.Where(w => w.AVAILABLE_QTY > 0))
            {
                // Rebuilt for each inventory row so lines completed by earlier rows drop out. When
                // none remain, later rows are skipped, but the case top-up still runs afterwards.
                dataNoComplete = data?.Where(n => !IsCalculatorResultComplete(n)).ToList();
                if (dataNoComplete == null || !dataNoComplete.Any())
                {
                    continue;
                }

                // Loads the row's location into the cache so IsPCN and IsCanShipping can judge it.
                // Skipped rows keep their quantity untouched.
                locationData.Register(inv.LOC);
                if (IsPCN(locationData.GetLocation()))
                {
                    continue;
                }

                if (!IsCanShipping(locationData.GetLocation()))
                {
                    continue;
                }

                // Makes repeated passes over the unfinished orders until this row is empty or
                // every order is complete.
                while (inv.AVAILABLE_QTY > 0)
                {
                    foreach (WaveOrderDistributeInfo orderInfo in dataNoComplete)
                    {
                        // A line that is already complete is skipped. If it is the last line, the
                        // pass ends.
                        if (IsCalculatorResultComplete(orderInfo))
                        {
                            if (orderInfo != dataNoComplete.Last())
                            {
                                continue;
                            }

                            break;
                        }

                        //计算分配量
                        decimal orderAllocateQty;

                        // Takes the smaller of the row's stock (null counts as 0) and what the
                        // order can still take. For example, 10 on hand against an order needing 4
                        // allocates 4 and leaves 6 for the next order.
                        orderAllocateQty = Math.Min(inv.AVAILABLE_QTY ?? 0, GetOrderCanAllocateQty(orderInfo));

                        //调整分配后计算分配量
                        inv.AVAILABLE_QTY -= orderAllocateQty;   //占用库存
                        orderInfo.WAIT_DISTRIBUTE_QTY += orderAllocateQty;  //占用订单待分配量

                        //记录分配结果
                        AddAllocateResult(inv, orderInfo, orderAllocateQty);

                        if (inv.AVAILABLE_QTY == 0)
                        {
                            //库存扣减完,不再分配
                            break;
                        }

                        //完成判断
                        if (IsCalculatorResultComplete(orderInfo))
                        {
                            // 满足分配完成
                            AddCompletedResult(orderInfo);

                            //最后一个波次分配明细(将剩余库存分配到最后一个波次订单里面)
                            if (orderInfo == dataNoComplete.Last())
                            {
                                // After the last line completes, any stock left on this row is
                                // also booked to that line, even beyond its need. For example, 6
                                // left raises its WAIT_DISTRIBUTE_QTY by 6 and sets the row to
                                // zero.
                                if (inv.AVAILABLE_QTY > 0)
                                {
                                    orderInfo.WAIT_DISTRIBUTE_QTY += inv.AVAILABLE_QTY ?? 0;
                                    AddAllocateResult(inv, orderInfo, inv.AVAILABLE_QTY ?? 0);
                                    inv.AVAILABLE_QTY = 0;
                                }

                                break;
                            }
                        }
                    }
                    // Passes stop once every line in the full list is complete or the row is used
                    // up.
                    if (IsCalculatorResultComplete(data) || inv.AVAILABLE_QTY <= 0)
                    {
                        break;
                    }
                }

                // Once every line is complete, the remaining inventory rows are not visited.
                if (IsCalculatorResultComplete(data))
                {
                    break;
                }
            }


            //昆明进境清关-以箱分配
            CalculatorCanAllocateInfo(invDatas, data);

      
        }
        /// <summary>
        /// 昆明进境清关-以箱分配
        /// 箱预处理
        /// </summary>
        private void CalculatorCanAllocateInfo(List<vinventory> invDatas, List<WaveOrderDistributeInfo> data)
        {
            //根据可分配明细计算箱量
            List<vinventory> detail = CurrResult.Values.SelectMany(s => s.Results.Select(a => a.Inv)).ToList();



            // The case size comes from the first inventory row's SKU, so the list is read as
            // holding one SKU. invDatas is non-empty here because Calculator returned earlier on
            // an empty list.
            var packInfo =ownerInfo.GetSkuUdf(invDatas.First().SKU_OWNER_ID,invDatas.First().SKU_ID);

            decimal skuQtyNode;
            // If SKU_UDF1 does not parse, TryParse leaves 0.
            decimal.TryParse(packInfo.SKU_UDF1, out skuQtyNode); //获取每箱数量
            // Counts distinct CASE_IDs among the rows in CurrResult and multiplies by the case
            // size, using 1 for a non-positive size. For example, 3 cases at 12 per case gives 36.
            decimal canAllocateQty = detail.Select(s => s.CASE_ID).Distinct().Count() * (skuQtyNode <= 0 ? 1 : skuQtyNode);
            WaveOrderDistributeInfo last = data.Last();
            // This amount is added on top of whatever ORDER_QTY the last line already had.
            last.ORDER_QTY += canAllocateQty; //将可分配的箱量做为量多分配
            
            // The top-up runs only when GetDecReduce of the last line's ORDER_QTY and
            // WAIT_DISTRIBUTE_QTY exceeds one case size.
            if (CommonMethod.GetDecReduce(last.ORDER_QTY, last.WAIT_DISTRIBUTE_QTY) > skuQtyNode)
            {
                // Draws only from rows that still have stock after the first pass, in list order.
                var stockList = invDatas.Where(w => w.AVAILABLE_QTY > 0).ToList();
                foreach (vinventory inv in stockList)
                {
         
                    // Each iteration adds one case to both the pending amount and ORDER_QTY, then
                    // takes what the row can give. For example, 36 pending at 12 per case becomes
                    // 48; a row with 20 on hand gives 20, leaving 28.
                    while (canAllocateQty >skuQtyNode)
                    {
                        canAllocateQty += skuQtyNode;

                        last.ORDER_QTY += skuQtyNode;

                        decimal orderAllocateQty = Math.Min(inv.AVAILABLE_QTY ?? 0, canAllocateQty);

                        inv.AVAILABLE_QTY -= orderAllocateQty;   //占用库存
                        last.WAIT_DISTRIBUTE_QTY += orderAllocateQty;  //占用订单待分配量
                        canAllocateQty -= orderAllocateQty;

                        //记录分配结果
                        AddAllocateResult(inv, last, orderAllocateQty);

                        if (inv.AVAILABLE_QTY == 0)
                        {
                            //库存扣减完,不再分配
                            break;
                        }

                        // When the pending amount reaches zero, whatever remains on the row is
                        // also booked to the last line.
                        if (canAllocateQty == 0)
                        {
                            //完成判断
                            if (inv.AVAILABLE_QTY > 0)
                            {
                                last.WAIT_DISTRIBUTE_QTY += inv.AVAILABLE_QTY ?? 0;
                                AddAllocateResult(inv, last, inv.AVAILABLE_QTY ?? 0);
                                inv.AVAILABLE_QTY = 0;
                            }

                            break;
                        }

                    }


                    // Stops visiting rows once the pending amount is used up. Otherwise the next
                    // row continues with the remainder.
                    if (canAllocateQty == 0) break;
                }
            }


        }
    }
}
