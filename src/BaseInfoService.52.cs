/*
 * Posts shipment confirmations by allocating, picking and shipping warehouse stock for shipping
 * orders identified by their external order IDs. SaveShiped loads the matching orders, their
 * detail lines and every inventory row with stock for the incoming SKUs, then handles one external
 * order at a time. For each order it matches stock in memory and builds pick detail rows. It then
 * writes those rows and moves the order lines through allocate, pick and ship inside one database
 * transaction. Processing stops at the first order that fails, and orders committed before it stay
 * committed.
 */
namespace SCM.WMS7.Service
{
    using AutoMapper;
    using AutoMapper.QueryableExtensions;
    using Microsoft.EntityFrameworkCore;
    using MimeKit;
    using Newtonsoft.Json.Linq;
    using Quantum.Applications;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.BaseModels;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.Const;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using SCM.Contract.Cloud.IService;
    using SCM.Contract.Common.IService;
    using SCM.Contract.Configration.IService;
    using SCM.Contract.Mobile.IService;
    using SCM.Contract.RoleManage.DTO;
    using SCM.Contract.RoleManage.IService;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Other.WebApi;
    using SCM.WMS7.DTO.UIModel;
    using SCM.WMS7.DTO.VMI;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.DataBox;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.Service.Integration;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Mobile;
    using SCM.WMS7.Service.Mobile.DataBox;
    using SCM.WMS7.Service.Outbound;
    using SCM.WMS7.Service.VMI;
    using Spring.Transaction;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net.Configuration;
    using System.Net.Mail;
    using System.Net.Security;
    using Quantum.FrameWorkCore.DataContextBase;
    using ExceptionEx = Quantum.FrameWorkCore.ExceptionEx.BusinessException;
    using Quantum.FrameWorkCore.Log;
    using Z.EntityFramework.Plus;
    using SCM.WMS7.Service.Account;
    using Nest;
    using SCM.Contract.WebWork.IService;
    using SCM.WMS7.DTO.TMS7;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Integration.BELTANEX;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Newtonsoft.Json;
    using SCM.WMS7.DTO.Other.Enum;
    using SCM.WMS7.DTO.Other.RalriNex;
    using SCM.WMS7.Service.Integration.IService;
    using SCM.WMS7.DTO.Integration.Enum;
    using SCM.WMS7.Service.Integration.WebWorkIntegration;
    using SCM.WMS7.DTO.Integration;
    using SCM.WMS7.DTO.OBCLLite;
    using SCM.WMS7.Model.DTO;
    using Quantum.FrameWorkCore.JsonEx;
    using SCM.WMS7.Model.Validation;
    using SCM.WMS7.DTO.UIModel.WorkMonitor;
    using SCM.WMS7.DTO.Snap;

    public partial class BaseInfoService : IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Groups the incoming lines by EXTERNAL_ORDER_ID and commits each group in its own
        /// transaction. Any problem is raised as a business exception, so the returned string is
        /// always empty. Inventory rows are loaded once and shared across every order. Quantities
        /// taken by one order are subtracted from those in-memory rows, so later orders in the same
        /// call only see what is left.
        /// </summary>
        public string SaveShiped(List<ShippingDetailHistoryDTO> shippingDetailHistory, string transactionID)
        {
            LogEx.SetTransactionId(transactionID);
            string result = string.Empty;
            // The dictionary drives the outer loop; the distinct ID and SKU lists narrow the
            // database queries below.
            Dictionary<string, List<ShippingDetailHistoryDTO>> OrderGroup = shippingDetailHistory.GroupBy(n => n.EXTERNAL_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            List<string> externalOrderID = shippingDetailHistory.Select(n => n.EXTERNAL_ORDER_ID).Distinct().ToList();
            List<string> skuIDs = shippingDetailHistory.Select(n => n.SKU_ID).Distinct().ToList();
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            List<shipping_order> spo = crudRepositoryBase.GetByQuery<shipping_order>(n => externalOrderID.Contains(n.EXTERNAL_ORDER_ID), true);
            List<string> orderids = spo.Select(o => o.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_order_detail> ShippingOrderDetails = crudRepositoryBase.GetByQuery<shipping_order_detail>(n => orderids.Contains(n.SHIPPING_ORDER_ID), true);
            // AsNoTracking returns detached rows, so the AVAILABLE_QTY decrements made during
            // matching stay in memory and are not saved by the unit of work.
            IQueryable<vinventory_std> vinventory_std_query = _unitofWork.DataContext.vinventory_std.AsNoTracking();
            // Only rows with INV_QTY above zero are loaded, but allocation below reads
            // AVAILABLE_QTY, which may still be zero on some of them.
            List<vinventory_std> vinv_std = vinventory_std_query.Where(n => skuIDs.Contains(n.SKU_ID) && n.INV_QTY > 0).ToList();
            unity.Resolve<BaseInfoService>();
            var shippingCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var NextNumService = unity.Resolve<NextNumGenService>();
            List<shipping_pick_detail> ShippingPickDetails = new List<shipping_pick_detail>();
            // The login user is read once and passed to every ExecutePick and ExecuteShiped call.
            var user = UserContext.GetLoginUser();
            foreach (var order in OrderGroup)
            {
                // SEQ_NO restarts at 1 for each external order and grows by one per pick row,
                // across all of that order's SKU groups.
                int seq_no = 1;
                // The order must still be in New status. An order that exists in any other status
                // is reported the same way as a missing one.
                shipping_order speorder = spo.FirstOrDefault(n => n.EXTERNAL_ORDER_ID.Equals(order.Key) && n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New);
                List<shipping_order_detail> speorderdetails = ShippingOrderDetails.Where(n => n.EXTERNAL_ORDER_ID.Equals(order.Key)).ToList();
                if (speorder == null)
                {
                    LogEx.LogInfo(string.Format(C.R("CustomizationWebApiService_000139"), order.Key));
                    throw new ExceptionEx(string.Format(C.R("CustomizationWebApiService_000139"), order.Key));
                }
                // Lines sharing SKU, LOT_ATTR15, LOT_ATTR01, LPN_ID, LOT_ATTR07 and SKU_PROPERTY
                // draw from the same filtered stock. The stock check below is done per group, not
                // per line.
                foreach (var itemdata in order.Value.GroupBy(n => new { n.SKU_ID, n.LOT_ATTR15, n.LOT_ATTR01, n.LPN_ID, n.LOT_ATTR07, n.SKU_PROPERTY }).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    // Each key part that is empty after GetRealString is left out of the filter,
                    // so it matches any stock value. For example, a line with only SKU_ID and
                    // LPN_ID set matches every lot of that SKU on that LPN.
                    DefaultLambdaExpression<vinventory_std> exInv = new DefaultLambdaExpression<vinventory_std>();
                    exInv.Append("SKU_ID", itemdata.Key.SKU_ID);
                    if (!string.IsNullOrEmpty(CommonMethod.GetRealString(itemdata.Key.LOT_ATTR15)))
                    {
                        exInv.Append("LOT_ATTR15", itemdata.Key.LOT_ATTR15);
                    }
                    if (!string.IsNullOrEmpty(CommonMethod.GetRealString(itemdata.Key.LOT_ATTR01)))
                    {
                        exInv.Append("LOT_ATTR01", itemdata.Key.LOT_ATTR01);
                    }
                    if (!string.IsNullOrEmpty(CommonMethod.GetRealString(itemdata.Key.LPN_ID)))
                    {
                        exInv.Append("LPN_ID", itemdata.Key.LPN_ID);
                    }
                    if (!string.IsNullOrEmpty(CommonMethod.GetRealString(itemdata.Key.LOT_ATTR07)))
                    {
                        exInv.Append("LOT_ATTR07", itemdata.Key.LOT_ATTR07);
                    }
                    if (!string.IsNullOrEmpty(CommonMethod.GetRealString(itemdata.Key.SKU_PROPERTY)))
                    {
                        exInv.Append("SKU_PROPERTY", itemdata.Key.SKU_PROPERTY);
                    }
                    // The filter is compiled and run against the preloaded list, not the database.
                    // The returned rows are the same objects held in vinv_std, so changes to them
                    // are seen by later groups and orders.
                    List<vinventory_std> vinv_std_filters = vinv_std.Where(exInv.GetExpression().Compile()).ToList();
                    // Enumerable.Sum over nullable decimals skips nulls and returns 0 when all are
                    // null. A group with no usable stock therefore fails the check below unless it
                    // ships nothing.
                    decimal? invqty = vinv_std_filters.Sum(n => n.AVAILABLE_QTY);

                    decimal itemqty = itemdata.Value.Sum(n => n.SHIPPED_QTY) ?? 0;
                    // The whole group is rejected before any pick row is built if the remaining
                    // stock cannot cover its total SHIPPED_QTY.
                    if (invqty < itemqty)
                    {
                        LogEx.LogInfo(string.Format(C.R("CustomizationWebApiService_000140"), order.Key, itemdata.Key.JsonSerializer()));
                        throw new ExceptionEx(string.Format(C.R("CustomizationWebApiService_000140"), order.Key, itemdata.Key.JsonSerializer()));
                    }

                    foreach (var itemkey in itemdata.Value)
                    {
                        // The order line may be missing here; the fields below then fall back to
                        // values from the incoming line. The write phase later treats a missing
                        // line as an error.
                        shipping_order_detail speorderdetail = speorderdetails.FirstOrDefault(n => n.LINE_ID == itemkey.ORDER_LINE_ID);
                        decimal ALLOCATED_QTY = 0;
                        decimal ALLOCATED_QTY_Ttl = itemkey.SHIPPED_QTY ?? 0;
                        // Greedy first-fit over the filtered rows in list order. For example,
                        // shipping 10 from rows holding 6 and 8 gives a pick of 6 that empties the
                        // first row, then a pick of 4 that leaves the second row at 4.
                        foreach (var inv in vinv_std_filters)
                        {
                            decimal InvQTY = inv.AVAILABLE_QTY.GetDecValue();
                            // Rows emptied by an earlier line, group or order are skipped.
                            if (InvQTY == 0)
                            {
                                continue;
                            }
                            // Stops once the line is covered. A line with SHIPPED_QTY of 0 or null
                            // produces no picks.
                            if (ALLOCATED_QTY_Ttl == 0)
                            {
                                break;
                            }
                            // Only a strictly larger demand empties the row here. An equal demand
                            // goes to the else branch, which also brings the row to 0 and the
                            // remaining demand to 0.
                            if (ALLOCATED_QTY_Ttl > InvQTY)
                            {
                                ALLOCATED_QTY = InvQTY;
                                ALLOCATED_QTY_Ttl = ALLOCATED_QTY_Ttl.GetDecReduce(InvQTY);
                                inv.AVAILABLE_QTY = 0;
                            }
                            else
                            {
                                ALLOCATED_QTY = ALLOCATED_QTY_Ttl;
                                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY.GetDecReduce(ALLOCATED_QTY_Ttl);
                                ALLOCATED_QTY_Ttl = 0;
                            }

                            shipping_pick_detail shippingPickDetail = new shipping_pick_detail();
                            shippingPickDetail.OWNER_ID = inv.OWNER_ID;
                            shippingPickDetail.SKU_OWNER_ID = inv.SKU_OWNER_ID;
                            shippingPickDetail.SKU_ID = inv.SKU_ID;
                            shippingPickDetail.LOT = inv.LOT;
                            shippingPickDetail.LOC = inv.LOC;
                            shippingPickDetail.KEY_LOT = inv.KEY_LOT;
                            shippingPickDetail.LPN_ID = inv.LPN_ID;
                            shippingPickDetail.CASE_ID = inv.CASE_ID;
                            shippingPickDetail.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New;
                            shippingPickDetail.WH_ID = speorder.WH_ID;
                            shippingPickDetail.SHIPPING_ORDER_ID = speorder.SHIPPING_ORDER_ID;

                            shippingPickDetail.ORDER_LINE_ID = itemkey.ORDER_LINE_ID;
                            shippingPickDetail.SKU_NAME = speorderdetail?.SKU_NAME;
                            // Pack and unit fields prefer the order line's values and use the
                            // incoming line's values only when the order line is missing or its
                            // value is empty or not positive. EA_UOM_ID falls back to the incoming
                            // UOM_ID.
                            shippingPickDetail.PACK_ID = (speorderdetail != null && !string.IsNullOrEmpty(speorderdetail.PACK_ID)) ? speorderdetail.PACK_ID : itemkey.PACK_ID;
                            shippingPickDetail.PACK_QTY = (speorderdetail != null && speorderdetail.PACK_QTY.GetDecValue() > 0) ? speorderdetail.PACK_QTY : itemkey.PACK_QTY;
                            shippingPickDetail.UOM_ID = (speorderdetail != null && !string.IsNullOrEmpty(speorderdetail.UOM_ID)) ? speorderdetail.UOM_ID : itemkey.UOM_ID;
                            shippingPickDetail.EA_UOM_ID = (speorderdetail != null && !string.IsNullOrEmpty(speorderdetail.EA_UOM_ID)) ? speorderdetail.EA_UOM_ID : itemkey.UOM_ID;
                            // New picks start with nothing picked, reviewed or shipped. Those
                            // quantities are applied to the order line in the write phase.
                            shippingPickDetail.PICKED_QTY = 0;
                            shippingPickDetail.REVIEWED_QTY = 0;
                            shippingPickDetail.SHIPPED_QTY = 0;
                            shippingPickDetail.ALLOCATED_QTY = ALLOCATED_QTY;
                            shippingPickDetail.EDI_SYNC_FLG = "N";
                            shippingPickDetail.SEQ_NO = seq_no;
                            // The destination location is derived from the source location, while
                            // case and LPN carry over unchanged.
                            shippingPickDetail.TO_LOC = shippingCommonMethod.GetPickToLoc(shippingPickDetail.LOC, unity);
                            shippingPickDetail.TO_CASE_ID = shippingPickDetail.CASE_ID;
                            shippingPickDetail.TO_LPN_ID = shippingPickDetail.LPN_ID;
                            // Each pick row gets its own ID from the SHIPPING_PICK_DETAIL number
                            // sequence.
                            shippingPickDetail.PICK_ID = NextNumService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                            AutoFillModelData(shippingPickDetail);
                            shippingPickDetail.ConvertNULL(true);
                            LogEx.LogInfo(string.Format(C.R("CustomizationWebApiService_000141"), shippingPickDetail.LOT, shippingPickDetail.LOC, shippingPickDetail.LPN_ID, shippingPickDetail.CASE_ID, InvQTY, shippingPickDetail.ALLOCATED_QTY));
                            ShippingPickDetails.Add(shippingPickDetail);
                            seq_no++;
                        }
                    }
                }
                // Lot attributes are fetched for every preloaded inventory lot, not only those
                // picked, so any pick of this order can find its lot below.
                IEnumerable<string> lots = vinv_std.Select(p => p.LOT).Distinct();
                List<lot_attribute> lotAttris = crudRepositoryBase.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT), true);
                var invRecord = unity.Resolve<InvTransRecord>();
                IEnumerable<string> orderIDs = ShippingPickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct();
                // Process-list rows are loaded for the orders that have picks in this pass.
                List<shipping_process_list> shippingprocessList = crudRepositoryBase.GetByQuery<shipping_process_list>(d => orderIDs.Contains(d.ORDER_ID), true);

                // One transaction per external order. It is opened only after all picks for the
                // order have been built in memory.
                var trans = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // The list holds only this order's picks, because it is cleared after each
                    // successful commit and any failure ends the method.
                    foreach (var orderitem in ShippingPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()))
                    {
                        shipping_order speorder2 = spo.FirstOrDefault(n => n.SHIPPING_ORDER_ID.Equals(orderitem.Key));

                        if (speorder2 == null)
                        {
                            LogEx.LogInfo(C.R("CustomizationWebApiService_000142"));
                            throw new ExceptionEx(C.R("CustomizationWebApiService_000142"));
                        }
                        foreach (var detailitem in orderitem.Value.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key, n => n.ToList()))
                        {
                            // Here the order line is required, matched on both order ID and line
                            // ID.
                            shipping_order_detail shippingOrderDetail = ShippingOrderDetails.FirstOrDefault(n => orderitem.Key.Equals(n.SHIPPING_ORDER_ID) && detailitem.Key.Equals(n.LINE_ID));
                            if (shippingOrderDetail == null)
                            {
                                LogEx.LogInfo(string.Format(C.R("CustomizationWebApiService_000143"), orderitem.Key));
                                throw new ExceptionEx(string.Format(C.R("CustomizationWebApiService_000143"), orderitem.Key));
                            }
                            foreach (var pick in detailitem.Value)
                            {
                                // The effect on the order line is that ALLOCATED_QTY ends where it
                                // began, while PICKED_QTY and SHIPPED_QTY each grow by the pick
                                // quantity. For example, a line at 0/0/0 with a pick of 4 ends at
                                // allocated 0, picked 4, shipped 4.
                                decimal ALLOCATED_QTY = pick.ALLOCATED_QTY.GetDecValue();
                                shippingOrderDetail.ALLOCATED_QTY = shippingOrderDetail.ALLOCATED_QTY.GetDecPlus(ALLOCATED_QTY);
                                // The pick row is inserted before the inventory allocation call,
                                // which receives it as its source record.
                                crudRepositoryBase.Insert<shipping_pick_detail>(pick);
                                invRecord.ExecuteSpInventory(_unitofWork, pick, "shipping_pick_detail", "N", InvOperationType.Allocate, ALLOCATED_QTY);

                                shippingOrderDetail.PICKED_QTY = shippingOrderDetail.PICKED_QTY.GetDecPlus(ALLOCATED_QTY);
                                shippingOrderDetail.ALLOCATED_QTY = shippingOrderDetail.ALLOCATED_QTY.GetDecReduce(ALLOCATED_QTY);

                                // Pick and ship steps run per pick row in this order, after the
                                // allocation, each with the shared inventory recorder.
                                ExecutePick(unity, _unitofWork, pick, shippingOrderDetail, invRecord, user);

                                // The lot attribute may be null if the pick's lot has no
                                // lot_attribute row.
                                var lotAttr = lotAttris.FirstOrDefault(n => n.LOT.Equals(pick.LOT));
                                shippingOrderDetail.SHIPPED_QTY = shippingOrderDetail.SHIPPED_QTY.GetDecPlus(ALLOCATED_QTY);

                                ExecuteShiped(unity, _unitofWork, pick, shippingOrderDetail, lotAttr, invRecord, crudRepositoryBase, user);
                            }
                            // The order line is set to Shipping after all its picks are processed.
                            shippingOrderDetail.ORDER_STATUS_SC = OrderOptionStep.Shipping;
                            shippingOrderDetail.ConvertNULL(true);
                        }
                        speorder2.ORDER_STATUS_SC = OrderOptionStep.Shipping;
                        speorder2.ConvertNULL(true);
                        // Each of the Allocate, Pick and Shipping steps takes the first matching
                        // entry in the loaded process list and marks it complete, with begin and
                        // end set to the same current time.
                        var processAllocate = shippingprocessList.FirstOrDefault(d => d.EXECUTE_OPSTEP_SC == OrderOptionStep.Allocate);
                        if (processAllocate != null)
                        {
                            processAllocate.PROCESS_STATUS = ProcessStatus.Complete;
                            processAllocate.EXECUTE_B_DATE = DateTime.Now;
                            processAllocate.EXECUTE_E_DATE = DateTime.Now;
                        }
                        var processPick = shippingprocessList.FirstOrDefault(d => d.EXECUTE_OPSTEP_SC == OrderOptionStep.Pick);
                        if (processPick != null)
                        {
                            processPick.PROCESS_STATUS = ProcessStatus.Complete;
                            processPick.EXECUTE_B_DATE = DateTime.Now;
                            processPick.EXECUTE_E_DATE = DateTime.Now;
                        }
                        var process = shippingprocessList.FirstOrDefault(d => d.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping);
                        if (process != null)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                        }
                    }
                    // Tracked changes are flushed through the unit of work inside the open
                    // transaction before the transaction itself commits.
                    _unitofWork.Commit(true);
                    trans.Commit();
                    LogEx.LogInfo(C.R("CustomizationWebApiService_000144"));
                    // Clearing the list keeps the next external order from reprocessing these
                    // picks.
                    ShippingPickDetails.Clear();
                }
                catch (Exception ex)
                {
                    // Only this order's work is rolled back. The original exception is serialized
                    // into the message of the business exception thrown to the caller.
                    trans.Rollback();
                    throw new ExceptionEx(ex.JsonSerializer());
                }
                finally
                {
                    trans.Dispose();
                }
            }
            // Success is signalled only by returning without an exception; the result is never
            // assigned.
            return result;
        }
    }
}
