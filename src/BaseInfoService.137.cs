/*
 * Processes a chosen set of pick lines of one shipping order inside a database transaction and
 * reports the outcome as a Y/N WebApiResult. PickByPickID resolves its repository, PickProcessor,
 * unit of work and helpers from the unity container and loads every pick and order line of the
 * order. It then feeds the selected picks to the one shared PickProcessor group by group: picks
 * with a lot go per order line, and picks without a lot go per SKU, spread over that SKU's order
 * lines when there are several. Order update, SQL execution, status updates and the wave update
 * then run once, followed by commit and the OMS message.
 */
using AutoMapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using SCM.RoleManage.IService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WebWork.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EF;
using DataTable = System.Data.DataTable;
using SCM.Contract.Common.Constant;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.Constant;
using SCM.WMS7.DTO.Input.Outbound;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.Service.Common.ExternalAccess;
using Quantum.FrameWorkCore.Http.Response;
using SCM.WMS7.Service.Common.Wwork;
using SCM.Contract.WebWork.ViewModels.WDOOntimeDelivery;
using System.Xml.Schema;
using SCM.Contract.WMS7.ViewModel.Cross;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using MySqlConnector;
using Dapper;
using SCM.WMS7.Service.Common;
using SCM.Contract.WMS7.ViewModel.BaseInfo;
using Newtonsoft.Json;
using SCM.WMS7.DTO.WMS.ViewModel.Common;
using SCM.Contract.WMS7.ViewModel.Mobile;
using SCM.Contract.Configration.ViewModels.SysParam;
using SCM.Contract.WMS7.ViewModel.Other;
using SCM.WebWork.Model.Entity;
using SCM.Contract.WebWork.ViewModels.Common;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region Pick/Stock
        /// <summary>
        /// Pick分配接口
        /// </summary>
        public WebApiResult PickByPickID(string shippingorderid, List<string> pickids, string deviceType = "")
        {
            // Collects error text; an empty builder at the end is what makes the result "Y".
            StringBuilder msg = new StringBuilder();
            CrudRepositoryBase repository = unity.Resolve<CrudRepositoryBase>();
            PickProcessor pickProcessor = unity.Resolve<PickProcessor>();
            WHConfigQueryDTO whConfig = unity.Resolve<WHConfigQueryDTO>();
            OutboundCommonMethod outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            UnitOfWork<scmwmsContext> dbHelper = unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<shipping_pick_detail> pickDetails;
            List<shipping_order_detail> orderDetails = new List<shipping_order_detail>();
            // The full pick list of the order is kept and passed to every SetProcessData call,
            // while only the filtered subset below is executed.
            pickDetails = repository.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid);
            orderDetails = repository.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid);
            // Only requested pick IDs with a positive allocated quantity take part, smallest
            // quantity first; that ascending order decides which picks the lot-less split below
            // consumes first.
            var pickdetailList = pickDetails.Where(w => pickids.Contains(w.PICK_ID) && w.ALLOCATED_QTY > decimal.Zero).OrderBy(o => o.ALLOCATED_QTY).ToList();
            // An empty selection (no matching IDs, or all quantities zero) skips the transaction
            // and returns error 000109.
            if (pickdetailList.Count > 0)
            {
                // Running total of every allocated quantity handed to the processor, passed to
                // UpdateOrderInfo once all groups are done.
                decimal tempAllQty = 0;
                using (var transaction = dbHelper.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(deviceType))
                        {
                            pickdetailList.ForEach(p => p.OPERATION_DEVICE_TYPE = deviceType);
                        }
                        // Splits picks into those with a lot (key true) and without (key false);
                        // either key may be missing, hence the ContainsKey checks.
                        var dicWithLot = pickdetailList.GroupBy(g => !string.IsNullOrEmpty(g.LOT)).ToDictionary(k => k.Key, v => v.ToList());
                        if (dicWithLot.ContainsKey(true))
                        {
                            var pickWithLot = dicWithLot[true];
                            // Lot-bearing picks already carry their order line, so each distinct
                            // order/line pair is prepared and executed on its own.
                            foreach (var item in pickWithLot.Select(s => new { s.SHIPPING_ORDER_ID, s.ORDER_LINE_ID }).Distinct().ToList())
                            {
                                // First throws when the pick's line is absent from the order; the
                                // catch turns that into a rollback and an error result.
                                pickProcessor.SetProcessData(orderDetails.First(detail => detail.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && detail.LINE_ID == item.ORDER_LINE_ID), pickDetails, false, true, false, true, true, false);
                                var withLotPickDetails = pickWithLot.Where(pickDetail => pickDetail.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && pickDetail.ORDER_LINE_ID == item.ORDER_LINE_ID).ToList();
                                if (withLotPickDetails.Any())
                                {
                                    tempAllQty += withLotPickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;
                                    pickProcessor.ManualExceute(withLotPickDetails, false, null, false);
                                }
                            }
                        }
                        if (dicWithLot.ContainsKey(false))
                        {
                            var pickWithoutLot = dicWithLot[false];
                            // Lot-less picks are grouped by SKU rather than by line, because their
                            // line may be reassigned below.
                            pickWithoutLot.ForEach(f => f.KEY_LOT = string.Empty);
                            foreach (var item in pickWithoutLot.Select(s => new { s.SHIPPING_ORDER_ID, s.SKU_ID }).Distinct().ToList())
                            {
                                var orders = orderDetails.Where(detail => detail.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && detail.SKU_ID == item.SKU_ID).ToList();
                                // Several order lines share this SKU, so the SKU's picks are
                                // spread across them, each line filled up to its own allocated
                                // quantity.
                                if (orders.Count > 1)
                                {
                                    var curPicks = pickWithoutLot.Where(pickDetail => pickDetail.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && pickDetail.SKU_ID == item.SKU_ID).ToList();
                                    foreach (var order in orders)
                                    {
                                        var addPicks = new List<shipping_pick_detail>();
                                        pickProcessor.SetProcessData(order, pickDetails, false, true, true, true, true, false);
                                        // Remaining quantity this order line still needs from the
                                        // picks.
                                        var allocQty = order.ALLOCATED_QTY;
                                        foreach (var pick in curPicks)
                                        {
                                            // Picks with zero quantity have nothing to give and
                                            // are passed over.
                                            if (pick.ALLOCATED_QTY == 0)
                                            {
                                                continue;
                                            }

                                            // A pick that covers the remainder is cut down to it
                                            // and ends the line. Example: line needs 5, picks are
                                            // 3 and 4; 3 lowers the remainder to 2, then the
                                            // 4-pick is trimmed to 2 and the loop stops.
                                            if (pick.ALLOCATED_QTY >= allocQty)
                                            {
                                                if (pick.ALLOCATED_QTY != allocQty)
                                                {
                                                    pick.ALLOCATED_QTY = allocQty;
                                                }
                                                allocQty = 0;
                                            }
                                            else
                                            {
                                                allocQty = CommonMethod.GetDecReduce(allocQty, pick.ALLOCATED_QTY);
                                            }
                                            // Each consumed pick is re-pointed to the order line
                                            // it now serves.
                                            pick.ORDER_LINE_ID = order.LINE_ID;
                                            addPicks.Add(pick);
                                            if (allocQty == 0)
                                            {
                                                break;
                                            }
                                        }
                                        // If the picks run out before the line is filled, a new
                                        // pick is cloned from the first pick for the shortfall.
                                        // Example: line needs 10, picks 2 and 4, so a new pick of
                                        // 4 is added.
                                        if (allocQty > 0)
                                        {
                                            // The clone starts with picked, shipped and reviewed
                                            // quantities at zero, a fresh ID from the number
                                            // generator and no lot, so it is not counted as
                                            // already worked.
                                            var pickD = CommonMethod.MapData(curPicks.First(), new shipping_pick_detail(), null, "", false, false, true, false);
                                            pickD.ALLOCATED_QTY = allocQty;
                                            pickD.PICKED_QTY = 0;
                                            pickD.SHIPPED_QTY = 0;
                                            pickD.REVIEWED_QTY = 0;
                                            pickD.PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", whConfig);
                                            pickD.ORDER_LINE_ID = order.LINE_ID;
                                            pickD.LOT = string.Empty;
                                            pickD.KEY_LOT = string.Empty;
                                            addPicks.Add(pickD);
                                        }
                                        if (addPicks.Any())
                                        {
                                            // Adds both the existing and the newly created pick
                                            // quantities of this line to the order total.
                                            tempAllQty += addPicks.Sum(s => s.ALLOCATED_QTY) ?? 0;
                                            pickProcessor.CustomizedExceute(addPicks);
                                        }
                                    }
                                    // The split path has handled this SKU, so the single-line
                                    // handling below is skipped.
                                    continue;
                                }
                                // With a single matching order line, First throws if the SKU has
                                // no order line at all. Only this SKU's picks are passed and
                                // summed.
                                pickProcessor.SetProcessData(orders.First(), pickDetails, false, true, true, true, true, false);
                                var skuPicks = pickWithoutLot.Where(pickDetail => pickDetail.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && pickDetail.SKU_ID == item.SKU_ID).ToList();
                                if (skuPicks.Any())
                                {
                                    tempAllQty += skuPicks.Sum(s => s.ALLOCATED_QTY) ?? 0;
                                    pickProcessor.CustomizedExceute(skuPicks);
                                }
                            }
                        }
                        // Ends the work in a fixed order: order totals, the SQL gathered by the
                        // processor, then detail and order statuses, then the wave status of the
                        // shipping order.
                        pickProcessor.UpdateOrderInfo(tempAllQty);
                        pickProcessor.ExecSql();
                        pickProcessor.UpdateDetailsStatus();
                        pickProcessor.UpdateOrderStatus();
                        outboundCommonMethod.UpdateWaveStatus(shippingorderid,string.Empty,null,unity,true);
                        // The unit of work is committed before the outer transaction so its
                        // changes fall inside that transaction.
                        dbHelper.Commit(true);
                        transaction.Commit();
                        // The OMS message is sent only after both commits have succeeded.
                        pickProcessor.SendMessageToOMS();
                    }
                    catch (Exception ex)
                    {
                        // A rollback failure is only logged, so the returned message always
                        // carries the original exception text.
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception exrb)
                        {
                            LogEx.LogDebug(exrb.Message);
                        }
                        msg.Append(C.R("WebApiService_000108:")).Append(ex.Message);
                        try
                        {
                            // Clears the unit of work's pending state so none of the failed
                            // changes stay behind in the context.
                            dbHelper.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception exrb)
                        {
                            LogEx.LogDebug(exrb.Message);
                        }
                    }
                }
            }
            else
            {
                msg.Append(C.R("WebApiService_000109"));
            }
            // Any text gathered, whether from the empty selection or from an exception, yields "N"
            // with that text; otherwise "Y".
            if (!string.IsNullOrEmpty(msg.ToString()))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = msg.ToString() };
            }
            else
            {
                return new WebApiResult { EXEC_RESULT = "Y" };
            }
        }
        #endregion
    }
}
