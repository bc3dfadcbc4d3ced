using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWork.File;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.EntLib;
using Quantum.Framework.File;
using Quantum.Framework.Infrastructure.Log;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConfigHelper;
using Quantum.FrameWorkCore.Converter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HttpApi;
using Quantum.FrameWorkCore.ModelEx;
using Quantum.FrameWorkCore.StringEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.ExcelForXml;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Fault;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.DTO.ReturnResult;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Outbound.DTO.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Receive;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWork;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
#if CANNOT_COMPILE // nothing in the tree calls it; it calls ShippingCancelPickSendMessage (SolnoRenService.41.cs), left out
        /// <summary>
        /// Cancels each requested outbound order group in turn. Shipping, picking, allocation and
        /// stock-up are reversed only where the matching IsCancel flag allows it. Any failure is
        /// turned into one "N" entry instead of being thrown, so callers must inspect IS_OK.
        /// </summary>
        public List<SyncResult> CancelOutbound(List<CancelOutboundItem> cancelOutboundItems, WHConfigQueryDTO wh = null)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            List<SyncResult> result = new List<SyncResult>();
            List<shipping_order> entities = new List<shipping_order>();
            var service = context.Resolve<OutboundInfoService>();
            var funcOutbound = context.Resolve<OutboundFunction>();
            var crudStockupDetail = context.Resolve<CrudRepository<shipping_stockup_detail>>();
            var crudShippingPick = context.Resolve<CrudRepository<shipping_pick_detail>>();
            var crudShippingPick1 = context.Resolve<CrudRepository<shipping_pick_detail>>();
            var crudShippingDetailHistory = context.Resolve<CrudRepository<shipping_detail_history>>();
            var crudRepositoryBase = context.Resolve<CrudRepositoryBase>();
            var workUnit = context.Resolve<UnitOfWork<scmwmsContext>>();
            // One transaction covers the whole batch. The catch rolls back all database work done
            // so far, for every item, not just the failing one.
            var tran = workUnit.DataContext.Database.BeginTransaction();
            try
            {
                // The try wraps the loop, so the first failing item ends processing of all later
                // items.
                foreach (var outboundItem in cancelOutboundItems)
                {
                    var entities1 = new List<shipping_order>();
                    if (outboundItem.IsExId)
                    {
                        // When looking up by external order id, Closed orders are excluded as well
                        // as Cancelled ones. When looking up by internal id, only Cancelled orders
                        // are excluded.
                        entities1 = crudRepositoryBase.GetByQuery<shipping_order>(t => outboundItem.OrderIds.Contains(t.EXTERNAL_ORDER_ID) && t.ORDER_STATUS_SC != (int)OrderOptionStep.Cancelled && t.ORDER_STATUS_SC != (int)OrderOptionStep.Closed);
                    }
                    else
                    {
                        entities1 = crudRepositoryBase.GetByQuery<shipping_order>(t => outboundItem.OrderIds.Contains(t.SHIPPING_ORDER_ID) && t.ORDER_STATUS_SC != (int)OrderOptionStep.Cancelled);
                    }
                    // This collects every order found across all items. The per-item steps below
                    // work only on entities1.
                    entities.AddRange(entities1);
                    if (entities1.Count > 0)
                    {
                        //检查订单是否已经在波次单或已复核或已交接中
                        var waveCheckIds = entities1.Select(c => c.SHIPPING_ORDER_ID).ToList();
                        var operatesOrders = crudRepositoryBase.GetByQuery<v_wave_detail_list>(x => waveCheckIds.Contains(x.SHIPPING_ORDER_ID));
                        // Orders already reviewed or handed over block the cancellation, just as
                        // wave membership does.
                        var operatesOrders1 = entities1.Where(x => x.ORDER_STATUS_SC == (int)OrderOptionStep.ReviewCompleted || x.ORDER_STATUS_SC == (int)OrderOptionStep.ShippingHandovered);
                        if (operatesOrders.Count() > 0 || operatesOrders1.Count() > 0)
                        {
                            throw new BusinessException(C.R(string.Format("订单在波次单或已复核或已交接")));
                        }
                        var shippingorders = entities1.Select(c => c.SHIPPING_ORDER_ID).ToList();
                        crudRepositoryBase.GetByQuery<shipping_order_detail>(x => shippingorders.Contains(x.SHIPPING_ORDER_ID));
                        // The status set for the shipping reversal is Entering, Allocated and
                        // Picked. Each later stage narrows or repeats this set, using the statuses
                        // read at load time. Those statuses are never re-read after a reversal.
                        var OrderOptionToCancelShippingOrederList = entities1.Where(x => x.ORDER_STATUS_SC == (int)OrderOptionStep.Entering || x.ORDER_STATUS_SC == (int)OrderOptionStep.Allocated || x.ORDER_STATUS_SC == (int)OrderOptionStep.Picked).Select(c => c.SHIPPING_ORDER_ID).ToList();
                        if (OrderOptionToCancelShippingOrederList.Count > 0)
                        {
                            if (outboundItem.IsCancelShipping)
                            {
                                var shippingOrderIds = "";
                                foreach (var item in OrderOptionToCancelShippingOrederList)
                                {
                                    shippingOrderIds += item + ",";
                                    // This verifies the order may leave the Shipping step before
                                    // its shipped history is reversed.
                                    funcOutbound.CheckShippingOrderStatus(context, item, OrderOptionStep.Shipping);
                                    var details = crudShippingDetailHistory.GetByQuery(q => q.SHIPPING_ORDER_ID == item && q.SHIPPED_QTY > 0);
                                    var detailLines = details.Select(x => x.LINE_NO).Distinct().ToList();
                                    foreach (var line in detailLines)
                                    {
                                        // Within each line, the newest history rows are reversed
                                        // first (descending EDITDATE).
                                        var lineDetails = details.Where(x => x.LINE_NO == line).OrderByDescending(x => x.EDITDATE).ToList();
                                        foreach (var lineDetailHis in lineDetails)
                                        {
                                            // Each reversal is recorded under the current login
                                            // user, not under CancelUser from the request.
                                            var result2 = funcOutbound.ExecuteCancelShippingInfo(context, unitofWork, lineDetailHis, UserContext.GetLoginUser().UserID);
                                            result.Add(result2);
                                        }
                                    }
                                }
                                // The trailing comma is removed, so "A,B," becomes "A,B" before it
                                // is passed as one id list.
                                shippingOrderIds = shippingOrderIds.TrimEnd(',');
                                // An empty or null return means success. Any text is an error
                                // message: it is recorded, then the throw rolls everything back.
                                var upResult = funcOutbound.UpdateStatusShippingPross(shippingOrderIds, OrderOptionStep.Shipping, true, result, context, wh);
                                if (!string.IsNullOrEmpty(upResult))
                                {
                                    result.Add(new SyncResult()
                                    {
                                        WH_ID = "",
                                        DATA_ID = shippingOrderIds,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + upResult
                                    });
                                    throw new BusinessException(C.R(string.Format("订单取消发货更新状态失败")));
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R(string.Format("订单已发货")));
                            }
                        }
                        // Pick reversal applies only to Entering and Allocated orders. Picked
                        // orders are left out of this set.
                        var PickedShippinglist = entities1.Where(x => x.ORDER_STATUS_SC == (int)OrderOptionStep.Entering || x.ORDER_STATUS_SC == (int)OrderOptionStep.Allocated).Select(c => c.SHIPPING_ORDER_ID).ToList();
                        if (PickedShippinglist.Count > 0)
                        {
                            if (outboundItem.IsCancelPick)
                            {
                                var shippingOrderIds = "";
                                foreach (var item in PickedShippinglist)
                                {
                                    funcOutbound.CheckShippingOrderStatus(context, item, OrderOptionStep.Pick);
                                    shippingOrderIds += item + ",";
                                    // Only pick rows that actually hold a picked quantity are
                                    // reversed.
                                    var inventories = crudShippingPick.GetByQuery(q => q.SHIPPING_ORDER_ID == item && q.PICKED_QTY > 0);
                                    var inventoriesLines = inventories.Select(x => x.LINE_NO).Distinct().ToList();
                                    foreach (var line in inventoriesLines)
                                    {
                                        var lineInventories = inventories.Where(x => x.LINE_NO == line).OrderByDescending(x => x.EDITDATE).ToList();
                                        foreach (var lineInventory in lineInventories)
                                        {
                                            // Picks are undone newest first within each line,
                                            // mirroring the shipping reversal.
                                            var result2 = funcOutbound.ExecuteCancelPickinfo(context, unitofWork, lineInventory, UserContext.GetLoginUser().UserID);
                                            result.Add(result2);
                                        }
                                    }
                                }
                                shippingOrderIds = shippingOrderIds.TrimEnd(',');
                                var upResult = funcOutbound.UpdateStatusShippingPross(shippingOrderIds, OrderOptionStep.Pick, true, result, context, wh);
                                if (!string.IsNullOrEmpty(upResult))
                                {
                                    result.Add(new SyncResult()
                                    {
                                        WH_ID = "",
                                        DATA_ID = shippingOrderIds,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + upResult
                                    });
                                    throw new BusinessException(C.R(string.Format("订单取消拣货更新状态失败")));
                                }
                                // RemoveEmptyEntries guards against an empty segment if the id
                                // list were ever blank.
                                var shippingOrders1 = shippingOrderIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                                // Equipment pick handling and the cancel-pick message run only
                                // after the status update has succeeded.
                                funcOutbound.ExecuteEquipmentPick(shippingOrderIds, wh);
                                var logUser = UserContext.GetLoginUser();
                                // The user and session are captured here so the message carries
                                // the caller's identity.
                                var userSessionID = UserContext.GetUserSessionID();
                                ShippingCancelPickSendMessage(context, shippingOrders1, wh, logUser, userSessionID);
                            }
                            else
                            {
                                throw new BusinessException(C.R(string.Format("订单已拣货")));
                            }
                        }
                        // Allocation reversal applies only to orders still in Entering.
                        var allocatedlist = entities1.Where(x => x.ORDER_STATUS_SC == (int)OrderOptionStep.Entering).Select(c => c.SHIPPING_ORDER_ID).ToList();
                        if (allocatedlist.Count > 0)
                        {
                            if (outboundItem.IsCancelAllocate)
                            {
                                var shippingOrderIds = "";
                                foreach (var item in allocatedlist)
                                {
                                    shippingOrderIds += item + ",";
                                    funcOutbound.CheckShippingOrderStatus(context, item, OrderOptionStep.Allocate);
                                    var inventories = crudShippingPick1.GetByQuery(q => q.SHIPPING_ORDER_ID == item && q.ALLOCATED_QTY > 0);
                                    var inventoriesLines = inventories.Select(x => x.LINE_NO).Distinct().ToList();
                                    foreach (var line in inventoriesLines)
                                    {
                                        // Unlike the other stages, allocations are undone in
                                        // ascending INVENTORY_ID order, not by edit date.
                                        var lineInventories = inventories.Where(x => x.LINE_NO == line).OrderBy(x => x.INVENTORY_ID).ToList();
                                        foreach (var lineInventory in lineInventories)
                                        {
                                            var result2 = funcOutbound.ExecuteCancelAllocate(context, unitofWork, lineInventory, UserContext.GetLoginUser().UserID);
                                            result.Add(result2);
                                        }
                                    }
                                }
                                shippingOrderIds = shippingOrderIds.TrimEnd(',');
                                var upResult = funcOutbound.UpdateStatusShippingPross(shippingOrderIds, OrderOptionStep.Allocate, true, result, context, wh);
                                if (!string.IsNullOrEmpty(upResult))
                                {
                                    result.Add(new SyncResult()
                                    {
                                        WH_ID = "",
                                        DATA_ID = shippingOrderIds,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + upResult
                                    });
                                    throw new BusinessException(C.R(string.Format("订单取消分配更新状态失败")));
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R(string.Format("订单已分配")));
                            }
                        }

                        // This uses the same status set as the shipping stage, so a Picked order
                        // also needs IsCancleStockup.
                        var StockedUplist = entities1.Where(x => x.ORDER_STATUS_SC == (int)OrderOptionStep.Entering || x.ORDER_STATUS_SC == (int)OrderOptionStep.Allocated || x.ORDER_STATUS_SC == (int)OrderOptionStep.Picked).Select(c => c.SHIPPING_ORDER_ID).ToList();
                        if (StockedUplist.Count > 0)
                        {
                            if (outboundItem.IsCancleStockup)
                            {
                                var shippingOrderIds = "";
                                foreach (var item in StockedUplist)
                                {
                                    funcOutbound.CheckShippingOrderStatus(context, item, OrderOptionStep.Stockup);
                                    shippingOrderIds += item + ",";
                                    // Only stock-up rows still in status New are cancelled.
                                    var msds = crudStockupDetail.GetByQuery(q => q.SHIPPING_ORDER_ID == item && q.STOCKUP_STATUS_SC == (int)OrderStockupStatus.New);
                                    var lines = msds.Select(x => x.LINE_NO).Distinct().ToList();
                                    foreach (var line in lines)
                                    {
                                        var lMSDs = msds.Where(x => x.LINE_NO == line).OrderByDescending(x => x.EDITDATE).ToList();
                                        foreach (var lMSD in lMSDs)
                                        {
                                            var result2 = funcOutbound.ExecuteCancelStockup(context, unitofWork, lMSD, UserContext.GetLoginUser().UserID);
                                            result.Add(result2);
                                        }
                                    }
                                }
                                shippingOrderIds = shippingOrderIds.TrimEnd(',');
                                var upResult = funcOutbound.UpdateStatusShippingPross(shippingOrderIds, OrderOptionStep.Stockup, true, result, context, wh);
                                if (!string.IsNullOrEmpty(upResult))
                                {
                                    result.Add(new SyncResult()
                                    {
                                        WH_ID = "",
                                        DATA_ID = shippingOrderIds,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + upResult
                                    });
                                    throw new BusinessException(C.R(string.Format("订单取消备货更新状态失败")));
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R(string.Format("订单已备货")));
                            }
                        }
                        //更新订单状态执行
                        var objs = shippingorders.Select(p => new object[] { p }).ToList();
                        // Every order in entities1 is set to Cancelled with the reason, including
                        // those that needed no reversal.
                        service.ShippingOrderStatusUpdateApi(objs, CommonStatus.Cancelled, context, outboundItem.CancelReason);

                        foreach (var ent in entities1)
                        {
                            // The cancelling user from the request is stored on each order after
                            // the status change.
                            ent.ORDER_CANCELLED_BY = outboundItem.CancelUser;
                            crudRepositoryBase.Update(ent);
                        }
                        // Pending unit-of-work changes are saved before the surrounding
                        // transaction is committed.
                        workUnit.Commit(true);
                    }
                    else
                    {
                        // If no open order matches an item, the whole batch stops and rolls back.
                        throw new BusinessException(C.R(string.Format("订单状态为已取消或已关闭")));
                    }
                }
                tran.Commit();
            }
            catch (Exception ex)
            {
                // This entry carries the full exception text and no DATA_ID. Entries added before
                // the exception remain in the list, even though their database work is rolled
                // back.
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + ex
                });
                tran.Rollback();
            }
            finally
            {
                // The transaction is disposed on every path, whether it was committed or rolled
                // back.
                tran.Dispose();
            }
            return result;
        }
#endif
    }
}
