/*
 * Recomputes a shipping order's derived quantities and statuses from the cached related data,
 * working upward in three layers. Pick rows take their shipped figures from shipping history,
 * order lines sum their pick rows and stockup rows, and the order header sums the lines. It then
 * sets the actual ship date from an owner setting, derives the header status through
 * OutboundCommonMethod and clamps negative header quantities to zero by reflection. Finally it
 * cascades to the order process records and, depending on the flags, to the load order and the
 * wave. Every entity is changed in place on the objects returned by relatedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Contract;
using SCM.WMS7.Common.Entitys;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.Contract.DMLServices;
using System.Data;
using SCM.WMS7.Common.DMLServices;
using AutoMapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Contract.DMLServices.Processors;
using SCM.WMS7.Contract.DMLServices.Cache;
using Alibaba.OpenApi.Client.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Repositories;
using Quantum.FrameWorkCore.Reflection;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// The steps list is handed unchanged to UpdateShippingOrderProcess. The two flags only
        /// decide whether the load order check and the wave status update run after the order
        /// itself has been recalculated.
        /// </summary>
        public void UpdateShippingOrderStatus(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, List<int> steps = null, bool isUpdateLoadOrder = true, bool isUpdateWave = true)
        {
            var outCommonMethod = unity.Resolve<OutboundCommonMethod>();

            shipping_order order = relatedData.GetOrder();
            // 已取消或者已关闭的订单不用再计算状态和数量
            if (new List<int>() {CommonStatus.Closed, CommonStatus.Cancelled }.Contains(order.ORDER_STATUS_SC))
            {
                // Returning here skips every later step, so closed or cancelled orders also
                // trigger no process, load order or wave updates.
                return;
            }
            var history = relatedData.GetShippingHistoryDetails();
            var pickdetail = relatedData.GetPicks();
            var orderdetail = relatedData.GetDetails();
            var orderProcess= relatedData.GetOrderProcess();
            if (pickdetail.Any())
            {
                foreach (var pick in pickdetail)
                {
                    // When the order has no shipping history at all, each pick keeps the shipped
                    // fields it already holds instead of being reset to zero.
                    if (history.Any())
                    {
                        var shipping = history.Where(w => w.PICK_ID == pick.PICK_ID);
                        if (shipping.Any())
                        {
                            // The shipper comes from the first matching history row, the date is
                            // the latest one and the quantity is the total. For example, history
                            // rows of 3 and 5 for one pick give SHIPPED_QTY 8.
                            pick.SHIPPED_BY = shipping.FirstOrDefault().SHIPPED_BY;
                            pick.SHIPPED_DATE = shipping.Max(m => m.SHIPPED_DATE);
                            pick.SHIPPED_QTY = shipping.Sum(m => m.SHIPPED_QTY);
                        }
                        else
                        {
                            pick.SHIPPED_QTY = 0;
                            pick.SHIPPED_BY = null;
                            pick.SHIPPED_DATE = null;
                        }
                    }
                    // The branches are tried in order. Shipped 8 with nothing allocated or picked
                    // gives Shipped, while shipped 8 with 2 still picked gives PartShipped. When
                    // all three quantities are zero, no branch matches and the pick keeps its
                    // previous status.
                    if (pick.SHIPPED_QTY > 0 && pick.ALLOCATED_QTY == 0 && pick.PICKED_QTY == 0)
                    {
                        pick.ORDER_STATUS_SC = OrderStatus.Shipped;
                    }
                    else if (pick.SHIPPED_QTY > 0 && (pick.ALLOCATED_QTY + pick.PICKED_QTY) > 0)
                    {
                        pick.ORDER_STATUS_SC = OrderStatus.PartShipped;
                    }
                    else if (pick.PICKED_QTY > 0 && pick.ALLOCATED_QTY == 0)
                    {
                        pick.ORDER_STATUS_SC = OrderStatus.Picked;
                    }
                    else if (pick.PICKED_QTY > 0 && pick.ALLOCATED_QTY > 0)
                    {
                        pick.ORDER_STATUS_SC = OrderStatus.PartPicked;
                    }
                    else if (pick.PICKED_QTY == 0 && pick.ALLOCATED_QTY > 0)
                    {
                        pick.ORDER_STATUS_SC = OrderStatus.New;
                    }
                    AutoFillModelData(pick);
                }
            }

            var stockupdetail = relatedData.GetStockupDetails();

            if (orderdetail.Any())
            {
                foreach (var detail in orderdetail)
                {
                    // Closed lines keep their stored quantities and status, but they still count
                    // in the header totals computed below.
                    if (detail.ORDER_STATUS_SC != CommonStatus.Closed)
                    {
                        // A line is matched to its pick rows by order id and line id. A line with
                        // no matching picks, or an order with no picks at all, is reset to zero
                        // allocated, picked and shipped.
                        if (pickdetail.Any())
                        {
                            var pickds = pickdetail.Where(w => w.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID
                            && w.ORDER_LINE_ID == detail.LINE_ID);
                            if (pickds.Any())
                            {
                                detail.ALLOCATED_QTY = pickds.Sum(m => m.ALLOCATED_QTY);
                                detail.PICKED_QTY = pickds.Sum(m => m.PICKED_QTY);
                                detail.SHIPPED_QTY = pickds.Sum(m => m.SHIPPED_QTY);
                            }
                            else
                            {
                                detail.ALLOCATED_QTY = 0;
                                detail.PICKED_QTY = 0;
                                detail.SHIPPED_QTY = 0;
                            }
                        }
                        else
                        {
                            detail.ALLOCATED_QTY = 0;
                            detail.PICKED_QTY = 0;
                            detail.SHIPPED_QTY = 0;
                        }

                        // Stockup figures are only recalculated when the order process flag is
                        // "Y". Otherwise the line's STOCKUP_QTY and stockup status are left as
                        // they were.
                        if (orderProcess.IS_ORDER_STOCKUP == "Y")
                        {
                            if (stockupdetail.Any())
                            {
                                detail.STOCKUP_QTY = stockupdetail.Where(w => w.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID
                                          && w.ORDER_LINE_ID == detail.LINE_ID).Sum(m => m.STOCKUP_QTY);
                                // With ORDER_QTY 10, a stockup sum of 10 or more gives Stockup, 4
                                // gives PartStockup and 0 gives New.
                                if (detail.STOCKUP_QTY > 0 && detail.STOCKUP_QTY >= detail.ORDER_QTY)
                                {
                                    detail.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                                }
                                else if (detail.STOCKUP_QTY == 0)
                                {
                                    detail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                                }
                                else
                                {
                                    detail.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                                }
                            }
                            else
                            {
                                detail.STOCKUP_QTY = 0;
                                detail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            }
                        }

                        // The reviewed check comes first, so any line with nothing shipped but
                        // some quantity reviewed is marked reviewed even if it is also picked or
                        // allocated. For example, ORDER_QTY 10 with REVIEWED_QTY 6 gives
                        // PartReviewed.
                        if (detail.SHIPPED_QTY == 0 && (detail.REVIEWED_QTY > 0))
                        {
                            if (detail.REVIEWED_QTY >= detail.ORDER_QTY)
                            {
                                detail.ORDER_STATUS_SC = OrderStatus.Reviewed;
                            }
                            else
                            {
                                detail.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }
                        }
                        else if (detail.SHIPPED_QTY >= detail.ORDER_QTY && (detail.ALLOCATED_QTY == 0 && detail.PICKED_QTY == 0))
                        {
                            // A line is only Shipped when shipped reaches the ordered quantity and
                            // nothing remains allocated or picked. Any other positive shipped
                            // quantity falls through to PartShipped.
                            detail.ORDER_STATUS_SC = OrderStatus.Shipped;
                        }
                        else if (detail.SHIPPED_QTY > 0)
                        {
                            detail.ORDER_STATUS_SC = OrderStatus.PartShipped;
                        }
                        else
                        {
                            // Picked needs the full order quantity picked with nothing still
                            // allocated. For example, ORDER_QTY 10 with 6 picked and 4 allocated
                            // gives PartPicked.
                            if (detail.PICKED_QTY >= detail.ORDER_QTY && detail.ALLOCATED_QTY == 0)
                            {
                                detail.ORDER_STATUS_SC = OrderStatus.Picked;
                            }
                            else if (detail.PICKED_QTY > 0)
                            {
                                detail.ORDER_STATUS_SC = OrderStatus.PartPicked;
                            }
                            else
                            {
                                // Allocation is only checked when nothing is picked or shipped.
                                // Allocating 10 of 10 gives Allocated, 3 gives PartAllocated and 0
                                // gives New.
                                if (detail.ALLOCATED_QTY >= detail.ORDER_QTY)
                                {
                                    detail.ORDER_STATUS_SC = OrderStatus.Allocated;
                                }
                                else if (detail.ALLOCATED_QTY > 0)
                                {
                                    detail.ORDER_STATUS_SC = OrderStatus.PartAllocated;
                                }
                                else if (detail.ALLOCATED_QTY==0)
                                {
                                    detail.ORDER_STATUS_SC = OrderStatus.New;
                                }
                            }
                        }

                        AutoFillModelData(detail);
                    }
                }
            }

            // Header totals are summed over every line, closed ones included, using the values
            // just recalculated above.
            order.TOTAL_ORDER_QTY = orderdetail.Sum(s => s.ORDER_QTY);
            order.TOTAL_ALLOCATED_QTY = orderdetail.Sum(s => s.ALLOCATED_QTY);
            order.TOTAL_PICKED_QTY = orderdetail.Sum(s => s.PICKED_QTY);
            order.TOTAL_PREALLOCATED_QTY = orderdetail.Sum(s => s.PREALLOCATED_QTY);
            order.SKU_COUNT = orderdetail.Select(s => s.SKU_ID).Distinct().Count();

            // Preallocating 10 of 10 gives Complete, 0 gives New and 4 of 10 gives Processing. An
            // order with zero ordered quantity lands in New.
            if (order.TOTAL_PREALLOCATED_QTY == order.TOTAL_ORDER_QTY && order.TOTAL_PREALLOCATED_QTY > 0)
            {
                order.PREALLOCATED_STATUS_SC = ProcessStatus.Complete;
            }
            else if (order.TOTAL_PREALLOCATED_QTY == 0)
            {
                order.PREALLOCATED_STATUS_SC = ProcessStatus.New;
            }
            else
            {
                order.PREALLOCATED_STATUS_SC = ProcessStatus.Processing;
            }

            order.TOTAL_REVIEWED_QTY = orderdetail.Sum(s => s.REVIEWED_QTY);
            // TOTAL_SHIPPED_QTY drives the ship date logic below.
            order.TOTAL_SHIPPED_QTY = orderdetail.Sum(s => s.SHIPPED_QTY);

            // The header stockup total and status follow the same thresholds as the lines, and
            // likewise change only when the process flag is "Y".
            if (orderProcess.IS_ORDER_STOCKUP == "Y")
            {
                order.TOTAL_STOCKUP_QTY = orderdetail.Sum(s => s.STOCKUP_QTY);
                if (order.TOTAL_STOCKUP_QTY > 0 && order.TOTAL_STOCKUP_QTY >= order.TOTAL_ORDER_QTY)
                {
                    order.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
                else if (order.TOTAL_STOCKUP_QTY == 0)
                {
                    order.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                }
                else
                {
                    order.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                }
            }

            var now = DateTime.Now;
            //出库时同步实际发运日期
            if (order.TOTAL_SHIPPED_QTY > 0 && (order.ACTUAL_SHIP_DATE == null || order.ACTUAL_SHIP_DATE == DateTime.MinValue))
            {
                // The ship date is only filled while it is still unset. With the owner's setting
                // SYS-10022, value "1" or any unrecognised value uses the current time, "2" uses
                // the requested ship date and "3" uses the requested arrival date. A missing or
                // empty setting also uses the current time.
                var setting = CacheMethod.GetSetting("SYS-10022", order.OWNER_ID, unity);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                {
                    switch (setting.VALUE.Trim())
                    {
                        case "1":
                            order.ACTUAL_SHIP_DATE = now;
                            break;
                        case "2":
                            order.ACTUAL_SHIP_DATE = order.REQUEST_SHIP_DATE;
                            break;
                        case "3":
                            order.ACTUAL_SHIP_DATE = order.REQUEST_ARRIVAL_DATE;
                            break;
                        default:
                            order.ACTUAL_SHIP_DATE = now;
                            break;
                    }
                }
                else
                {
                    //客户未设置自动取实际发运时间以当前时间为准
                    if (order.ACTUAL_SHIP_DATE == null || order.ACTUAL_SHIP_DATE == DateTime.MinValue)
                        order.ACTUAL_SHIP_DATE = now;
                }
            }
            else if (order.TOTAL_SHIPPED_QTY == 0)
            {
                // When nothing is shipped, for example after shipments are reversed, the actual
                // ship date is cleared. A positive shipped total with a date already set keeps
                // that date.
                order.ACTUAL_SHIP_DATE = null;
            }
            // The charge date always mirrors the actual ship date, including when it is null.
            order.EXPENSE_CHARGE_DATE = order.ACTUAL_SHIP_DATE;

            // The header status is derived from the line list just updated, so it must run after
            // the line loop.
            order.ORDER_STATUS_SC = outCommonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, unity, orderdetail);
            AutoFillModelData(order);

            // The clamp runs after all totals are set and applies to the header only. Pick rows
            // and lines are not clamped.
            RepairQty(order);

            // The process records are updated after the header, so they see the recalculated
            // quantities and statuses.
            outCommonMethod.UpdateShippingOrderProcess(unity, relatedData, steps);

            if (isUpdateLoadOrder){
                //单头状态收货完成时  更新装车单状态
                CheckUpdateEquAndLoadStatus(unity,relatedData);
            }

            if (isUpdateWave)   //波次整单出库时调用该方法、导出发运单调用该方法计算单头统计值
            {
                //根据出库单状态自动更新波次状态
                string waveId = relatedData.GetOrder().WAVE_ID;
                if (!string.IsNullOrEmpty(waveId))
                {
                    // The wave id is read from the order after its update. Orders not assigned to
                    // a wave skip this step.
                    outCommonMethod.UpdateWaveStatus(null, waveId, null, unity, false);
                }
            }
        }
        /// <summary>
        /// 修正数量相关字段为负数的问题
        /// </summary>
        /// <param name="model"></param>
        private void RepairQty<T>(T model) where T : new()
        {
            // Property metadata for T is read through the reflection cache, so the same type is
            // not scanned again on every call.
            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            var repairDataFields = new List<string>() { "TOTAL_GROSS_WGT", "TOTAL_VOLUME", "TOTAL_NET_WGT", "TOTAL_AMOUNT"
                                , "TOTAL_INVOICE_AMOUNT", "ACTUAL_WEIGHT" };
            // A property is selected when its name contains "_QTY" or appears in the fixed list,
            // and its type is not string. For example, TOTAL_SHIPPED_QTY and TOTAL_VOLUME both
            // qualify.
            var list = properties.Where(w => (w.Name.Contains("_QTY") || repairDataFields.Contains(w.Name)) && !Utility.IsString(w.PropertyType)).ToList();
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    var value = item.GetValue(model, null);
                    // Null values are skipped. Other values are compared as decimals, so a value
                    // of -2 becomes zero while 0 and positive values stay unchanged.
                    if (value != null && Convert.ToDecimal(value) < 0)
                    {
                        // The replacement is written back as a decimal zero through reflection.
                        item.SetValue(model, 0m);
                    }
                }
            }
        }
    }
}
