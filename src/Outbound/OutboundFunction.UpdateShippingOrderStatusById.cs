/*
 * Recalculates a shipping order's status from the quantities on its detail lines, all inside one
 * database transaction. Each detail line gets a new status from its reviewed, shipped, picked and
 * allocated quantities, and is then saved. The detail totals are summed onto the order header,
 * which then gets its preallocation status, stock-up status and actual ship date. The overall
 * order status comes from OutboundCommonMethod, which is passed the detail lines just updated, and
 * the process update shares the same repository and transaction. The method returns an empty
 * string on success, or the serialized exception on failure.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 更新出库单状态
        /// </summary>
        public string UpdateShippingOrderSatus(IWmsWorkContext unity, string shippingorderid)
        {
            // An empty string is the success signal, because errors are caught below and returned
            // here instead of thrown.
            var result = string.Empty;
            OutboundCommonMethod mothod = unity.Resolve<OutboundCommonMethod>();
            var db = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var reportDB = unity.Resolve<CrudRepositoryBase>();
            // The explicit transaction covers the detail updates, the header update and the
            // process update, so they commit or roll back together.
            var transaction = db.DataContext.Database.BeginTransaction();
            try
            {
                var details = reportDB.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid, true, false);
                var shippingOrder = reportDB.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == shippingorderid, false);
                // With no details the loop is skipped and every Sum below yields 0, so the header
                // statuses fall into their zero-quantity branches.
                if (details.Any())
                {
                    // Branch order matters: review states win only while nothing has shipped, then
                    // shipped, picked, allocated and finally New, so the first matching stage
                    // decides.
                    foreach (var detai in details)
                    {
                        //修改本单状态
                        if (detai.SHIPPED_QTY == 0 && detai.REVIEWED_QTY > 0)
                        {
                            // Example: order 10, reviewed 4, shipped 0 gives PartReviewed, and
                            // reviewed 10 gives Reviewed.
                            if (detai.REVIEWED_QTY >= detai.ORDER_QTY)
                            {
                                detai.ORDER_STATUS_SC = OrderStatus.Reviewed;
                            }
                            else
                            {
                                detai.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }
                        }
                        else if (detai.SHIPPED_QTY >= detai.ORDER_QTY && detai.ALLOCATED_QTY == 0 && detai.PICKED_QTY == 0)
                        {
                            // Shipped also needs nothing left allocated or picked, so order 10,
                            // shipped 10, picked 2 falls through to PartShipped.
                            detai.ORDER_STATUS_SC = OrderStatus.Shipped;
                        }
                        else if (detai.SHIPPED_QTY > 0)
                        {
                            detai.ORDER_STATUS_SC = OrderStatus.PartShipped;
                        }
                        else if (detai.PICKED_QTY >= detai.ORDER_QTY && detai.ALLOCATED_QTY == 0)
                        {
                            detai.ORDER_STATUS_SC = OrderStatus.Picked;
                        }
                        else if (detai.PICKED_QTY > 0)
                        {
                            detai.ORDER_STATUS_SC = OrderStatus.PartPicked;
                        }
                        else if (detai.ALLOCATED_QTY >= detai.ORDER_QTY)
                        {
                            detai.ORDER_STATUS_SC = OrderStatus.Allocated;
                        }
                        else if (detai.ALLOCATED_QTY > 0)
                        {
                            detai.ORDER_STATUS_SC = OrderStatus.PartAllocated;
                        }
                        else if (detai.ALLOCATED_QTY == 0)
                        {
                            detai.ORDER_STATUS_SC = OrderStatus.New;
                        }

                        //刷新单据明细
                        AutoFillModelData(detai);
                        // The detail is filled by AutoFillModelData before it is saved through the
                        // shared repository.
                        reportDB.Update(detai);
                    }
                }
                //出库单状态
                shippingOrder.TOTAL_ORDER_QTY = details.Sum(s => s.ORDER_QTY);
                shippingOrder.TOTAL_ALLOCATED_QTY = details.Sum(s => s.ALLOCATED_QTY);
                shippingOrder.TOTAL_PICKED_QTY = details.Sum(s => s.PICKED_QTY);
                shippingOrder.TOTAL_PREALLOCATED_QTY = details.Sum(s => s.PREALLOCATED_QTY);
                // Example: preallocated 0 gives New, 10 of 10 gives Complete, and 5 of 10 gives
                // Processing.
                if (shippingOrder.TOTAL_PREALLOCATED_QTY == shippingOrder.TOTAL_ORDER_QTY && shippingOrder.TOTAL_PREALLOCATED_QTY > 0)
                {
                    shippingOrder.PREALLOCATED_STATUS_SC = ProcessStatus.Complete;
                }
                else if (shippingOrder.TOTAL_PREALLOCATED_QTY == 0)
                {
                    shippingOrder.PREALLOCATED_STATUS_SC = ProcessStatus.New;
                }
                else
                {
                    shippingOrder.PREALLOCATED_STATUS_SC = ProcessStatus.Processing;
                }
                shippingOrder.TOTAL_REVIEWED_QTY = details.Sum(s => s.REVIEWED_QTY);
                shippingOrder.TOTAL_SHIPPED_QTY = details.Sum(s => s.SHIPPED_QTY);

                shippingOrder.TOTAL_STOCKUP_QTY = details.Sum(s => s.STOCKUP_QTY);
                // Example: stock-up 10 of 10 gives Stockup, and 4 of 10 gives PartStockup; if the
                // stock-up total is above the order total, no branch matches and the status is
                // left as it was.
                if (shippingOrder.TOTAL_STOCKUP_QTY > 0 && (shippingOrder.TOTAL_STOCKUP_QTY == shippingOrder.TOTAL_ORDER_QTY))
                {
                    shippingOrder.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
                else if (shippingOrder.TOTAL_STOCKUP_QTY > 0 && (shippingOrder.TOTAL_STOCKUP_QTY < shippingOrder.TOTAL_ORDER_QTY))
                {
                    shippingOrder.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                }
                else if (shippingOrder.TOTAL_STOCKUP_QTY == 0)
                {
                    shippingOrder.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                }

                //实际出库时间
                var now = DateTime.Now;
                // The ship date is only stamped once something has shipped and no date is set yet;
                // DateTime.MinValue counts as unset, so an existing date is kept on later calls.
                if (shippingOrder.TOTAL_SHIPPED_QTY > 0 && (shippingOrder.ACTUAL_SHIP_DATE == null || shippingOrder.ACTUAL_SHIP_DATE == DateTime.MinValue))
                {
                    // An owner-specific setting chooses where the actual ship date comes from.
                    var setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10022", shippingOrder.OWNER_ID, unity);
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                    {
                        switch (setting.VALUE.Trim())
                        {
                            case "2":
                                shippingOrder.ACTUAL_SHIP_DATE = shippingOrder.REQUEST_SHIP_DATE;
                                break;

                            case "3":
                                shippingOrder.ACTUAL_SHIP_DATE = shippingOrder.REQUEST_ARRIVAL_DATE;
                                break;

                            // A value of "1", or any other value not listed, stamps the current
                            // time.
                            case "1":
                            default:
                                shippingOrder.ACTUAL_SHIP_DATE = now;
                                break;
                        }
                    }
                    else if (shippingOrder.ACTUAL_SHIP_DATE == null || shippingOrder.ACTUAL_SHIP_DATE == DateTime.MinValue)
                    {
                        shippingOrder.ACTUAL_SHIP_DATE = now;
                    }
                }
                else if (shippingOrder.TOTAL_SHIPPED_QTY == 0)
                {
                    // If nothing has shipped, the ship date is cleared, so it is set again when
                    // shipping happens later.
                    shippingOrder.ACTUAL_SHIP_DATE = null;
                }

                // The expense charge date copies the ship date, including null.
                shippingOrder.EXPENSE_CHARGE_DATE = shippingOrder.ACTUAL_SHIP_DATE;
                // The trailing 0 argument and the detail list already in memory are passed
                // straight to the common status method.
                shippingOrder.ORDER_STATUS_SC = mothod.GetShippingOrderStatus(shippingOrder.SHIPPING_ORDER_ID, unity, details, 0);
                AutoFillModelData(shippingOrder);
                // CheckQty is called after all totals are assigned, so it sees the recalculated
                // values.
                shippingOrder.CheckQty();
                reportDB.Update(shippingOrder);
                mothod.UpdateShippingOrderProcess(shippingOrder, unity, reportDB, null, null);
                // The unit of work is committed first and the database transaction after it; both
                // must succeed for the changes to persist.
                db.Commit(true);
                transaction.Commit();
            }
            catch (Exception e)
            {
                // The unit of work is reset before the rollback, and the exception is serialized
                // into the result instead of rethrown.
                db.Reset();
                transaction.Rollback();
                result += JsonConvert.JsonSerializer(e, false);
            }
            finally
            {
                // The transaction is disposed on both the success and the failure path.
                transaction.Dispose();
            }

            return result;
        }
    }
}
