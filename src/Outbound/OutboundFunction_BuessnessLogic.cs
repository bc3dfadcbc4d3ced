/*
 * Recomputes shipped, picked, allocated, stockup and review-driven statuses for a batch of
 * shipping orders, then saves the results. All rows for the comma-separated order ids are read
 * from shipping history, pick lines, order lines, headers, process rows and stockup lines in one
 * pass. Then, order by order, shipped figures are rolled from history onto pick lines, pick and
 * stockup figures onto order lines, and line totals onto the header, with a commit after each
 * order. Errors are not thrown: each exception is serialized and appended to the returned string,
 * so one failing order does not stop the rest. After the loop, load/equipment status and the
 * status of each distinct wave can be refreshed.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.AspNetCore.Http;
using MySqlConnector;
using Quantum.Applications.Framework.MQ.Message.Bean;
using Quantum.Applications.Framework.MQ.Message.Router;
using Quantum.Applications.Framework.MQ.RabbitMQ.Rpcservice;
using Quantum.Framework;
using Quantum.Framework.Data;
using Quantum.Framework.Log4Net;
using Quantum.Framework.Tools;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Common.Enum;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.Common.Helpers;

using IWmsWorkContext = Quantum.Framework.IWmsWorkContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;


namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// Takes comma-separated order ids and returns an empty string unless something threw;
        /// otherwise it returns the concatenated JSON of every caught exception. The steps list is
        /// only handed on to UpdateShippingOrderProcess. isUpdateLoadOrder turns the load/equipment
        /// refresh on or off, and isUpdateWaveAsync picks the asynchronous or synchronous wave
        /// update.
        /// </summary>
        public string UpdateShippingOrderSatus(
string shippingorderids
, RoleManage.DTO.WHConfigQueryDTO wh = null
,List<int> steps = null
, IWmsWorkContext unity = null
            , bool isUpdateLoadOrder = true
, bool isUpdateWaveAsync=true
           )
        {
            // Collects serialized exceptions from both the per-order catch and the outer catch.
            string result = string.Empty;

            // The outer try covers setup, the bulk reads and the load and wave steps that run
            // after the loop; a failure there skips everything after it.
            try
            {
                // Empty entries are dropped, so "A,,B" yields A and B. Duplicates are kept and
                // processed twice. A null argument throws here and ends up serialized in the
                // result.
                List<string> listKey = shippingorderids.Split(new char[] { ','
                    }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                // With no context passed in, one is resolved from the warehouse config. wh is
                // passed by ref, so the later load and wave calls use whatever value this call
                // leaves in it.
                if (unity==null)
                {
                    unity = UnityTool.GetUnityContainer(ref wh);
                }
                OutboundCommonMethod outboundService =
                    unity.Resolve<OutboundCommonMethod>();
                UnitOfWork<scmwmsContext> unitofwork =
                    unity.Resolve<UnitOfWork<scmwmsContext>>();
                CrudRepositoryBase baseRepository =
                    unity.Resolve<CrudRepositoryBase>();

                // Each table is queried once for the whole batch. The loop below only filters
                // these lists in memory per order id.
                List<shipping_detail_history> listDetailHistory = baseRepository
                          .GetByQuery<shipping_detail_history>(q =>
                           listKey.Contains(q.SHIPPING_ORDER_ID));    

                List<shipping_pick_detail> listPick =
                    baseRepository.GetByQuery<shipping_pick_detail>(q =>
                         listKey.Contains(q.SHIPPING_ORDER_ID));
                List<shipping_order_detail> listOrderDetails = baseRepository
                           .GetByQuery<shipping_order_detail>(q =>
                             listKey.Contains(q.SHIPPING_ORDER_ID));    

                List<shipping_order> listHeaders =
                    baseRepository.GetByQuery<shipping_order>(q =>
                        listKey.Contains(q.SHIPPING_ORDER_ID));


                // Process rows are matched on ORDER_ID, not SHIPPING_ORDER_ID.
                List<shipping_process> listOrderProcess =
                    baseRepository.GetByQuery<shipping_process>(q =>
                       listKey.Contains(q.ORDER_ID));

                List<shipping_stockup_detail> listStockup = baseRepository
                    .GetByQuery<shipping_stockup_detail>(q => listKey.Contains(q.SHIPPING_ORDER_ID));
                // The inner try isolates each order. An exception adds to result, and the loop
                // moves on to the next id.
                foreach (var shippingorderid in listKey)
                {

                    try
                    {
                        // First throws when an id has no header, for example an unknown id. The
                        // inner catch records that error.
                        var orderheader = listHeaders.First(f => f.SHIPPING_ORDER_ID == shippingorderid);

                        // Closed and cancelled orders are skipped entirely, with no line, header
                        // or process update and no commit. Their headers still stay in
                        // listHeaders, so their waves are still refreshed after the loop.
                        if (new List<int> { SCM.WMS7.DTO.Enum.CommonStatus.Closed, SCM.WMS7.DTO.Enum.CommonStatus.Cancelled }.Contains(Convert.ToInt32(orderheader.ORDER_STATUS_SC)))
                        {
                            continue;
                        }
                        var details =
                             listDetailHistory.Where(q =>
                             q.SHIPPING_ORDER_ID == shippingorderid)
                             .ToList();
                        var pick = listPick.Where(q => q.SHIPPING_ORDER_ID == shippingorderid)
                            .ToList();
                        var orderDetails = listOrderDetails.Where(q => q.SHIPPING_ORDER_ID == shippingorderid)
                            .ToList();
                        // Every processed order must have a process row, otherwise First throws
                        // and the order is recorded as an error.
                        var orderProcess = listOrderProcess.First(n => n.ORDER_ID == shippingorderid);
                        // Pick lines are updated first because the order-line sums further down
                        // read their freshly set SHIPPED_QTY.
                        if (pick.Any())
                        {
                            pick.ForEach(item =>
                            {
                                //shipping detail 中的 出庫信息
                               
                                if (details.Any())
                                {
                                    // History rows are tied to a pick line by PICK_ID. Two rows
                                    // shipping 3 and 2 give SHIPPED_QTY 5, the latest date and the
                                    // shipper of the first row.
                                    var detailitem = details.Where(w => w.PICK_ID == item.PICK_ID  );
                                    if (detailitem.Any())
                                    {
                                        item.SHIPPED_BY = detailitem.FirstOrDefault().SHIPPED_BY;
                                        item.SHIPPED_DATE = detailitem.Max(m => m.SHIPPED_DATE);
                                        item.SHIPPED_QTY = detailitem.Sum(m => m.SHIPPED_QTY);
                                    }
                                    else
                                    {
                                        // With no matching history, stale shipped values are
                                        // cleared instead of kept.
                                        item.SHIPPED_QTY = 0;
                                        item.SHIPPED_BY = null;
                                        item.SHIPPED_DATE = null;
                                    }
                                }
                                else
                                {
                                    item.SHIPPED_QTY = 0;
                                    item.SHIPPED_BY = null;
                                    item.SHIPPED_DATE = null;
                                }
                               
                                // Pick-line status ladder. Shipped 5 with allocated 0 and picked 0
                                // gives Shipped. Shipped 5 with picked 2 gives PartShipped. Picked
                                // 4 with allocated 0 gives Picked. If all three are zero, no
                                // branch matches and the stored status is left as is.
                                if (item.SHIPPED_QTY > 0 && item.ALLOCATED_QTY == 0 && item.PICKED_QTY == 0)
                                {
                                    item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Shipped;//已出库
                                }
                                else if (item.SHIPPED_QTY > 0 && (item.ALLOCATED_QTY + item.PICKED_QTY) > 0)
                                {
                                    item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartShipped;//部分出库
                                }
                                else if (item.PICKED_QTY > 0 && item.ALLOCATED_QTY == 0)//已拣货
                                {
                                    item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Picked;
                                }
                                else if (item.PICKED_QTY > 0 && item.ALLOCATED_QTY > 0)//部分拣货
                                {
                                    item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartPicked;
                                }
                                else if (item.PICKED_QTY == 0 && item.ALLOCATED_QTY > 0)//已分配
                                {
                                    item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New;
                                }
                                // Each pick line is audited and staged for update whether or not
                                // its status changed. Saving waits for Commit.
                                AutoFillModelData(item);
                                baseRepository.Update(item);

                            });
                        }

                        // Stockup rows are filtered now but only used when the process row flags
                        // stockup.
                        var stockups = listStockup.Where(q => q.SHIPPING_ORDER_ID == shippingorderid)
                            .ToList();
                        // Closed order lines are skipped and keep their stored figures, but they
                        // are still counted in the header totals below.
                        if (orderDetails.Any())//处理明细行状态
                        {
                            foreach (var item in orderDetails)
                            {
                                if (item.ORDER_STATUS_SC != SCM.WMS7.DTO.Enum.CommonStatus.Closed)
                                {
                                    if (pick.Any())
                                    {
                                        // The order-id test always holds because pick is already
                                        // filtered to this order. The match is really
                                        // ORDER_LINE_ID against LINE_ID.
                                        var detailPick = pick.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID);
                                        if (detailPick.Any())
                                        {
                                            // Two pick lines allocated 2 and 3 give the order line
                                            // ALLOCATED_QTY 5. Picked and shipped are summed the
                                            // same way.
                                            item.ALLOCATED_QTY = detailPick.Sum(m => m.ALLOCATED_QTY);
                                            item.PICKED_QTY = detailPick.Sum(m => m.PICKED_QTY);
                                            item.SHIPPED_QTY = detailPick.Sum(m => m.SHIPPED_QTY);
                                        }
                                        else
                                        {
                                            item.ALLOCATED_QTY = 0;
                                            item.PICKED_QTY = 0;
                                            item.SHIPPED_QTY = 0;
                                        }
                                    }
                                    else
                                    {
                                        item.ALLOCATED_QTY = 0;
                                        item.PICKED_QTY = 0;
                                        item.SHIPPED_QTY = 0;
                                    }
                                    // Without the "Y" flag, STOCKUP_QTY and STOCKUP_STATUS_SC on
                                    // the line are left untouched.
                                    if (orderProcess.IS_ORDER_STOCKUP == "Y")
                                    {
                                        if (stockups.Any())
                                        {
                                            item.STOCKUP_QTY = stockups.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID)
                                        .Sum(m => m.STOCKUP_QTY);
                                            // With ORDER_QTY 10, a stockup of 10 or more gives
                                            // Stockup, 0 gives New and 4 gives PartStockup. A line
                                            // with no rows of its own among the order's stockups
                                            // sums to 0 and becomes New.
                                            if (item.STOCKUP_QTY > 0 && item.STOCKUP_QTY >= item.ORDER_QTY)
                                            {
                                                item.STOCKUP_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStockupStatus.Stockup;//已备货
                                            }
                                            else if (item.STOCKUP_QTY == 0)
                                            {
                                                item.STOCKUP_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStockupStatus.New;//未备货
                                            }
                                            else
                                            {
                                                item.STOCKUP_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup;//部分备货
                                            }
                                        }
                                        else
                                        {
                                            item.STOCKUP_QTY = 0;
                                            item.STOCKUP_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStockupStatus.New;//未备货
                                        }
                                    }

                                    // Line status precedence is reviewed but not shipped, then
                                    // shipped, then picked, then allocated. REVIEWED_QTY is not
                                    // recomputed here and is used as stored. With ORDER_QTY 10 and
                                    // nothing shipped, reviewed 10 gives Reviewed and reviewed 6
                                    // gives PartReviewed.
                                    if (item.SHIPPED_QTY == 0 && item.REVIEWED_QTY > 0)
                                    {
                                        if (item.REVIEWED_QTY >= item.ORDER_QTY)
                                        {
                                            item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Reviewed;
                                        }
                                        else
                                        {
                                            item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartReviewed;
                                        }
                                    }
                                    else if (item.SHIPPED_QTY >= item.ORDER_QTY && item.ALLOCATED_QTY == 0 && item.PICKED_QTY == 0)
                                    {
                                        // Unlike the pick-line ladder, Shipped here needs the full
                                        // ordered quantity. Shipped 10 of 10 with nothing
                                        // allocated or picked gives Shipped, while shipped 4 falls
                                        // through to PartShipped.
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Shipped;
                                    }
                                    else if (item.SHIPPED_QTY > 0)
                                    {
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartShipped;
                                    }
                                    else if (item.PICKED_QTY >= item.ORDER_QTY && item.ALLOCATED_QTY == 0)
                                    {
                                        // Picked 10 of 10 with allocated 0 gives Picked. Picked 3,
                                        // or picked 10 with allocated still above zero, gives
                                        // PartPicked.
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Picked;
                                    }
                                    else if (item.PICKED_QTY > 0)
                                    {
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartPicked;
                                    }
                                    else if (item.ALLOCATED_QTY >= item.ORDER_QTY)
                                    {
                                        // Allocated 10 of 10 gives Allocated, allocated 3 gives
                                        // PartAllocated, and all quantities zero gives New.
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Allocated;
                                    }
                                    else if (item.ALLOCATED_QTY > 0)
                                    {
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartAllocated;
                                    }
                                    else if (item.ALLOCATED_QTY == 0)
                                    {
                                        item.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New;
                                    }
                                    // Order lines are staged like pick lines and saved by this
                                    // order's Commit.
                                    AutoFillModelData(item);
                                    baseRepository.Update(item);
                                }
                            }
                        }




                        //处理出库单状态
                        orderheader.TOTAL_ORDER_QTY = orderDetails.Sum(s => s.ORDER_QTY);
                        // Header totals sum every order line, including closed ones. The original
                        // total is set equal to the order total.
                        orderheader.TOTAL_ORIGINAL_QTY = orderheader.TOTAL_ORDER_QTY;//预售单原始数量和订单数量相等
                        orderheader.TOTAL_ALLOCATED_QTY =
                                    orderDetails.Sum(s => s.ALLOCATED_QTY);
                        orderheader.TOTAL_PICKED_QTY = orderDetails.Sum(s => s.PICKED_QTY);
                        orderheader.TOTAL_PREALLOCATED_QTY = orderDetails.Sum(s => s.PREALLOCATED_QTY);
                        // With an order total of 10, preallocated 10 gives Complete, 0 gives New
                        // and 6 gives Processing. When both totals are 0, the zero check makes it
                        // New.
                        if (orderheader.TOTAL_PREALLOCATED_QTY == orderheader.TOTAL_ORDER_QTY && orderheader.TOTAL_PREALLOCATED_QTY > 0)
                        {
                            orderheader.PREALLOCATED_STATUS_SC = SCM.WMS7.DTO.Enum.ProcessStatus.Complete;
                        }
                        else if (orderheader.TOTAL_PREALLOCATED_QTY == 0)
                        {
                            orderheader.PREALLOCATED_STATUS_SC = SCM.WMS7.DTO.Enum.ProcessStatus.New;
                        }
                        else
                        {
                            orderheader.PREALLOCATED_STATUS_SC = SCM.WMS7.DTO.Enum.ProcessStatus.Processing;
                        }


                        // Reviewed and shipped totals are summed the same way. The shipped total
                        // drives the ship-date logic below.
                        orderheader.TOTAL_REVIEWED_QTY =
                                orderDetails.Sum(s => s.REVIEWED_QTY);
                        orderheader.TOTAL_SHIPPED_QTY =
                            orderDetails.Sum(s => s.SHIPPED_QTY);
                        // Header stockup uses the same thresholds as the lines but works on the
                        // summed totals. It is skipped when the flag is not "Y".
                        if (orderProcess.IS_ORDER_STOCKUP == "Y")
                        {
                            orderheader.TOTAL_STOCKUP_QTY = orderDetails.Sum(s => s.STOCKUP_QTY);
                            if (orderheader.TOTAL_STOCKUP_QTY > 0 && orderheader.TOTAL_STOCKUP_QTY >= orderheader.TOTAL_ORDER_QTY)
                            {
                                orderheader.STOCKUP_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStockupStatus.Stockup;
                            }
                            else if (orderheader.TOTAL_STOCKUP_QTY == 0)
                            {
                                orderheader.STOCKUP_STATUS_SC =
                                    SCM.WMS7.DTO.Enum.OrderStockupStatus.New;
                            }
                            else
                            {
                                orderheader.STOCKUP_STATUS_SC =
                                    SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup;
                            }
                        }
                        // One timestamp is taken so every "current time" choice below gets the
                        // same value.
                        var datetimenow = DateTime.Now;
                        // A ship date is assigned only once something has shipped and no date is
                        // set yet. An existing date is kept on later recalculations.
                        if (orderheader.TOTAL_SHIPPED_QTY > 0 && (orderheader.ACTUAL_SHIP_DATE == null || orderheader.ACTUAL_SHIP_DATE == default(DateTime)))
                        {

                            owner_work_setting caseSetting = CacheMethod.GetSetting("SYS-10022", orderheader.OWNER_ID, unity);//获取实际发货日期默认值设置
                                                                                                                              //1：按当前实际时间；2：按预计出货时间；3：按预计到货时间
                            if (caseSetting != null && !string.IsNullOrEmpty(caseSetting.VALUE))
                            {
                                // Per the setting's own comment, "1" uses the current time, "2"
                                // the requested ship date and "3" the requested arrival date. Any
                                // other value also falls back to the current time.
                                switch (caseSetting.VALUE.Trim())
                                {
                                    case "1":
                                        orderheader.ACTUAL_SHIP_DATE = datetimenow;
                                        break;
                                    case "2":
                                        orderheader.ACTUAL_SHIP_DATE = orderheader.REQUEST_SHIP_DATE;
                                        break;
                                    case "3":
                                        orderheader.ACTUAL_SHIP_DATE = orderheader.REQUEST_ARRIVAL_DATE;
                                        break;
                                    default:
                                        orderheader.ACTUAL_SHIP_DATE = datetimenow;
                                        break;
                                }
                            }
                            else if (orderheader.ACTUAL_SHIP_DATE == null || orderheader.ACTUAL_SHIP_DATE == default(DateTime))
                            {
                                // This branch runs when the owner has no setting or an empty
                                // value. Its condition repeats the outer one, so the current time
                                // always applies here.
                                orderheader.ACTUAL_SHIP_DATE = datetimenow;
                            }

                        }
                        else if (orderheader.TOTAL_SHIPPED_QTY == 0)
                        {
                            // When nothing is shipped, the ship date is cleared so it can be
                            // assigned again later.
                            orderheader.ACTUAL_SHIP_DATE = null;
                        }
                        // The expense date follows the ship date, so it is also cleared when the
                        // ship date is.
                        orderheader.EXPENSE_CHARGE_DATE = orderheader.ACTUAL_SHIP_DATE;//费用日期=实际发货日期

                        //处理状态
                        orderheader.ORDER_STATUS_SC = outboundService.GetShippingOrderStatus(orderheader.SHIPPING_ORDER_ID, unity, orderDetails);//不含已关闭行计算出库单的状态
                        // The header status was just computed from the in-memory lines
                        // recalculated above, so it reflects the new figures before they are
                        // saved.
                        AutoFillModelData(orderheader);
                        RepairQty(orderheader);
                        baseRepository.Update(orderheader);
                        // The process update receives the same repository and runs before Commit.
                        outboundService.UpdateShippingOrderProcess(orderheader, unity, baseRepository, steps);
                        // Each order is committed on its own, so orders processed before a failing
                        // one stay saved.
                        unitofwork.Commit();
                    }
                    catch (Exception e)
                    {
                        // The error is appended and the loop continues with the next id.
                        result +=JsonConvert.JsonSerializer(e);
                    }



                }
                // The load/equipment check gets every parsed id, including skipped, unknown and
                // failed ones, along with the logged-in user's id.
                if (isUpdateLoadOrder)
                {
                    CheckUpdateEquAndLoadStatus(listKey, UserContext.GetLoginUser().UserID, wh);
                }

                //处理波次状态
                foreach (var i in listHeaders.GroupBy(s => s.WAVE_ID))
                {
                    // Headers without a wave id are ignored. Grouping means each wave is updated
                    // once, however many of the batch's orders it holds.
                    if (!string.IsNullOrWhiteSpace(i.Key))
                    {
                        if (isUpdateWaveAsync)
                        {
                            // The asynchronous update passes only the wave id and warehouse
                            // config, without the resolved context.
                            outboundService.AsyncUpdateWaveStatus(i.Key, wh);
                        }
                        else {
                            // The synchronous update runs with the same context used for the
                            // orders.
                            outboundService.UpdateWaveStatus("", i.Key, wh, unity);
                        }
                    }
                }
                

            }
            catch (Exception e)
            {
                // This catches failures in setup, the bulk reads and the load or wave steps. The
                // error is appended after any per-order errors already recorded.
                result +=JsonConvert.JsonSerializer(e);
            }
            // An empty string means no exception was caught anywhere.
            return result;
        }

    }
}
