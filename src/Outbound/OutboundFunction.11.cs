/*
 * Handles preallocation bookkeeping for outbound shipping lines, resolving every repository it
 * uses from the supplied work context. UpdateInvQty subtracts the quantity already reserved by
 * other open preallocation records of the same SKU from a caller-supplied inventory list. It trims
 * that list in place and records progress and errors in a per-business log list instead of
 * throwing. UpdatePreAllocateStatus closes this line's open preallocation records, lowers the
 * line's preallocated quantity and sets the line's status, then rolls the statuses of the order's
 * open lines up to the order header. Repository Update is called only for preallocation records
 * and the order header; the detail line is changed in memory.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using System.Transactions;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库单业务类
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 更新库存预配数量
        /// </summary>
        /// <param name="shippingDetailmodel"></param>
        /// <param name="invdataList"></param>
        /// <param name="dicLogBusinessList"></param>
        /// <param name="busID"></param>
        /// <param name="unity"></param>
        public void UpdateInvQty(shipping_order_detail shippingDetailmodel, List<vinventory> invdataList, Dictionary<string, List<string>> dicLogBusinessList, string busID, IWmsWorkContext unity)
        {
            // Starts empty, so the catch block logs just the exception message.
            string errormags = string.Empty;
            var shippingorderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shipping_order_detailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingpreallocate_detailRepository = unity.Resolve<CrudRepository<shipping_preallocate_detail>>();
            var preallocate_ruleRepository = unity.Resolve<CrudRepository<preallocate_rule>>();
            var sku_lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            // Inside the try, the query loads records that are not Closed, have the same SKU, and
            // belong to another order or another line of this order. Only quantity reserved
            // elsewhere is counted against the inventory.
            try
            {
                /* 获得其他出货单明细中预配未关闭的相关数据 */
                var shippingpreallocate_detailList = shippingpreallocate_detailRepository.GetByQuery(q => q.PREALLOCATED_STATUS_SC != CommonStatus.Closed
                    && q.SKU_ID == shippingDetailmodel.SKU_ID && (q.SHIPPING_ORDER_ID != shippingDetailmodel.SHIPPING_ORDER_ID
                    || q.ORDER_LINE_ID != shippingDetailmodel.LINE_ID));
                /* 查询预配规则取得预配规则ID */
                string rulsId = shippingDetailmodel.PREALLOCATE_RULE_ID;
                // The rule ID falls back in order: the detail line's own rule, then the SKU rule
                // keyed by owner and SKU, then the owner's default. The first non-empty value
                // wins.
                if (string.IsNullOrEmpty(rulsId))
                {
                    var modelSkurule = skuRuleRepository.GetByID(
                  shippingDetailmodel.OWNER_ID
                  , shippingDetailmodel.SKU_ID);
                    if (modelSkurule != null)
                    {
                        rulsId = modelSkurule.PREALLOCATE_RULE_ID;
                    }
                }
                if (string.IsNullOrEmpty(rulsId))
                {
                    var modelOwner = ownerRepository.GetByID(shippingDetailmodel.OWNER_ID);
                    if (modelOwner != null && !string.IsNullOrEmpty(modelOwner.PREALLOCATE_RULE_ID))
                    {
                        rulsId = modelOwner.PREALLOCATE_RULE_ID;
                    }
                }
                // If this lookup yields null or a rule whose IS_ACTIVE is not "Y", no inventory is
                // trimmed and only a log message is added.
                var modelRule = preallocate_ruleRepository.GetByID(rulsId);

                /* 扣减规则类型 */
                if (modelRule != null && modelRule.IS_ACTIVE.Equals("Y"))
                {
                    // PREALLOCATE_LEVEL_SC chooses how reserved quantity is netted; any value
                    // other than BySku or ByKeyLot leaves invdataList unchanged.
                    switch (modelRule.PREALLOCATE_LEVEL_SC)
                    {
                        case "BySku":
                            // Reserved quantity is preallocated units times pack quantity, so
                            // records of 3×10 and 2×5 give 40. The Where repeats the query's SKU
                            // and line filters.
                            var totalQty = shippingpreallocate_detailList
                                .Where(b => b.SKU_ID == shippingDetailmodel.SKU_ID
                                            && (b.SHIPPING_ORDER_ID !=
                                            shippingDetailmodel.SHIPPING_ORDER_ID
                                            || b.ORDER_LINE_ID != shippingDetailmodel.LINE_ID)
                                ).ToList().Sum(s => s.PREALLOCATED_QTY * s.PACK_QTY);
                            // busID must already be a key of dicLogBusinessList. Otherwise the
                            // indexer throws, and the catch block, which writes to the same entry,
                            // throws again. Convert.ToInt32 affects only the logged number.
                            dicLogBusinessList[busID].Add(string.Format( C.R("Outbound_000229"), shippingDetailmodel.SKU_ID, Convert.ToInt32(totalQty)));
                            // The loop runs from the last entry backwards so that RemoveAt does
                            // not shift entries still to be visited.
                            if (totalQty > 0)
                            {
                                //扣减库存预配数量，如果不足，删除相应的预配数据。
                                for (int i = invdataList.Count - 1; i > -1; i--)
                                {
                                    // Example: a total of 40 with the last two entries available
                                    // 25 then 30. The 25 entry is removed, leaving 15, and the 30
                                    // entry drops to 15, then the loop stops. An entry exactly
                                    // equal to the remainder is removed.
                                    if (totalQty >= invdataList[i].AVAILABLE_QTY)
                                    {
                                        totalQty = CommonMethod.GetDecReduce(totalQty, invdataList[i].AVAILABLE_QTY);

                                        invdataList.RemoveAt(i);

                                    }
                                    else
                                    {

                                        invdataList[i].AVAILABLE_QTY = CommonMethod.GetDecReduce(invdataList[i].AVAILABLE_QTY, totalQty);
                                        // Once the remainder is absorbed, earlier entries stay
                                        // untouched. If the total exceeds all available quantity,
                                        // the list ends empty.
                                        break;
                                    }
                                }
                            }
                            break;
                        case "ByKeyLot":

                            // Groups every loaded record by KEY_LOT and sums units times pack per
                            // lot. No SKU filter is repeated because the query already restricts
                            // the SKU.
                            var totalQtyByKeyLots = shippingpreallocate_detailList
                               .GroupBy(a => new { a.KEY_LOT }).Select(g => new { KEY_LOT = g.Key.KEY_LOT, PreQty = g.Sum(s => s.PREALLOCATED_QTY * s.PACK_QTY) }).ToList();
                            if (totalQtyByKeyLots.Count > 0)
                            {
                                foreach (var totalQtyByKeyLot in totalQtyByKeyLots)
                                {
                                    // myObject is the remaining reserved quantity for this key
                                    // lot. It is consumed only against inventory entries with the
                                    // same KEY_LOT, again from the end of the list.
                                    var myObject = totalQtyByKeyLot.PreQty;
                                    dicLogBusinessList[busID].Add(string.Format( C.R("Outbound_000230"), totalQtyByKeyLot.KEY_LOT, Convert.ToInt32(myObject)));

                                    if (myObject > 0)
                                    {
                                        //扣减库存预配数量，如果不足，删除相应的预配数据。
                                        for (int i = invdataList.Count - 1; i > -1; i--)
                                        {
                                            if (invdataList[i].KEY_LOT == totalQtyByKeyLot.KEY_LOT)
                                            {
                                                if (myObject >= invdataList[i].AVAILABLE_QTY)
                                                {
                                                    myObject = CommonMethod.GetDecReduce(myObject, invdataList[i].AVAILABLE_QTY);

                                                    invdataList.RemoveAt(i);

                                                }
                                                else
                                                {

                                                    invdataList[i].AVAILABLE_QTY = CommonMethod.GetDecReduce(invdataList[i].AVAILABLE_QTY, myObject);
                                                    // This break ends only the scan for the current key
                                                    // lot; the foreach moves on to the next lot group.
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                }
                            }

                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // A missing or inactive rule only adds this message; the inventory list is
                    // returned as given.
                    dicLogBusinessList[busID].Add( C.R("Outbound_000231"));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed into the log, so the caller gets no exception and
                // invdataList may already be partly trimmed.
                errormags = errormags + ex.Message;
                dicLogBusinessList[busID].Add(errormags);
            }
        }

        /// <summary>
        /// 释放出库单下相关明细的的预配数量
        /// </summary>
        /// <param name="shippingDetailmodel"></param>
        /// <param name="unity"></param>
        public void UpdatePreAllocateStatus(shipping_order_detail shippingDetailmodel, IWmsWorkContext unity)
        {
            string errormags = string.Empty;
            var shippingorderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shipping_order_detailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingpreallocate_detailRepository = unity.Resolve<CrudRepository<shipping_preallocate_detail>>();
            var preallocate_ruleRepository = unity.Resolve<CrudRepository<preallocate_rule>>();
            var sku_lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            try
            {
                /* 取出货单订单 */
                var shippingModel = shippingorderRepository.GetByID(shippingDetailmodel.SHIPPING_ORDER_ID);

                /* 获取QTY */
                decimal? totalQty = shippingDetailmodel.ALLOCATED_QTY;
                /* 获得当前出库单下，出货单明细中出货未完成的相关数据 */
                var shippingpreallocate_detailList = shippingpreallocate_detailRepository.GetByQuery(q => q.PREALLOCATED_STATUS_SC != CommonStatus.Closed
                                                    && q.SKU_ID == shippingDetailmodel.SKU_ID && q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID
                                                    && q.ORDER_LINE_ID == shippingDetailmodel.LINE_ID).ToList();

                /* 更新库存预配细明细数量(减扣) */
                if (shippingpreallocate_detailList != null && shippingpreallocate_detailList.Count > 0)
                {
                    /* 释放预配数 */

                    foreach (var preallocateModel in shippingpreallocate_detailList)
                    {
                        // totalQty starts at the line's ALLOCATED_QTY and is spent on open records
                        // in query order. If ALLOCATED_QTY is null, this comparison is false, so
                        // the first record goes to the else branch.
                        if (totalQty >= preallocateModel.PREALLOCATED_QTY)
                        {
                            totalQty = CommonMethod.GetDecReduce(totalQty, preallocateModel.PREALLOCATED_QTY);
                            preallocateModel.PREALLOCATED_STATUS_SC = CommonStatus.Closed;
                            shippingpreallocate_detailRepository.Update(preallocateModel);


                            // Every record reached is closed, and its full PREALLOCATED_QTY is
                            // subtracted from the line, whichever branch runs.
                            shippingDetailmodel.PREALLOCATED_QTY = CommonMethod.GetDecReduce(shippingDetailmodel.PREALLOCATED_QTY, preallocateModel.PREALLOCATED_QTY);

                        }
                        else
                        {
                            preallocateModel.PREALLOCATED_STATUS_SC = CommonStatus.Closed;
                            shippingpreallocate_detailRepository.Update(preallocateModel);
                            shippingDetailmodel.PREALLOCATED_QTY = CommonMethod.GetDecReduce(shippingDetailmodel.PREALLOCATED_QTY, preallocateModel.PREALLOCATED_QTY);
                            // The record that exceeds the remaining allocation is still closed,
                            // and then the loop stops. Example: allocated 8 with records 5, 5, 5
                            // closes two records, leaves the third open and lowers the line by 10.
                            break;
                        }
                    }


                    // An exact zero comparison: any remaining preallocated quantity keeps the line
                    // in Processing.
                    if (shippingDetailmodel.PREALLOCATED_QTY == 0)
                    {
                        shippingDetailmodel.PREALLOCATED_STATUS_SC = PreallocateStatus.New;
                    }
                    else
                    {
                        shippingDetailmodel.PREALLOCATED_STATUS_SC = PreallocateStatus.Processing;
                    }

                    //更新订单预配状态
                    var datalist = shipping_order_detailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID && q.PREALLOCATED_STATUS_SC != CommonStatus.Closed);
                    // The rollup considers only order lines not Closed: all New gives New, all
                    // Complete gives Complete, and a mix gives Processing. With no such lines both
                    // counts are zero, so the header becomes New.
                    var datalist1 = datalist.Where(w => w.PREALLOCATED_STATUS_SC.Equals(PreallocateStatus.New)).ToList();

                    //更新预配状态
                    if (datalist.Count == datalist1.Count)
                    {
                        // 检查是否有订单明细预配状态为NEW
                        shippingModel.PREALLOCATED_STATUS_SC = PreallocateStatus.New;
                    }
                    else
                    {
                        var datalist2 = datalist.Where(w => w.PREALLOCATED_STATUS_SC.Equals(PreallocateStatus.Complete)).ToList();
                        // 检查是否有订单明细预配状态为Complete
                        if (datalist.Count == datalist2.Count)
                        {
                            shippingModel.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;
                        }
                        else
                        {
                            shippingModel.PREALLOCATED_STATUS_SC = PreallocateStatus.Processing;
                        }
                    }
                    // The header is saved only when this line had at least one open preallocation
                    // record; otherwise nothing is changed.
                    shippingorderRepository.Update(shippingModel);
                }




            }
            catch (Exception ex)
            {
                errormags = errormags + ex.Message;
                // Only the message is carried into BusinessException; the original exception is
                // not attached.
                throw new BusinessException(errormags);
            }
        }
    }
}
