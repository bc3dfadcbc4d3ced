/*
 * Confirms and reverses picking for outbound shipping orders and reports each outcome as a
 * SyncResult instead of throwing. SavePickInfo reads order lines and BOM rows in one child
 * container, then writes through a second one, giving every pick line its own ReadCommitted
 * transaction. CancelPick screens orders by wave, order status and a pick-step check. It fans the
 * picked details of the accepted orders out to SaveCancelPick in per-SKU groups. It then updates
 * order status, records history and commits, and only after that triggers the equipment call and
 * messages.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        //确认拣货,处理 shipping_pick_detail 中数据
        public List<SyncResult> SavePickInfo(object obj, DTO_LOGIN_USER_INFO loginUser, String userssid, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            List<SyncResult> saveResult = new List<SyncResult>();
            // The login user and session are set first, so the repositories resolved below run
            // under that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The payload must be a list of pick details; every later step reads list1.
            var list1 = obj as List<shipping_pick_detail>;

            var bomlist = new List<bom_detail>();
            var orderDetail = new List<shipping_order_detail>();
            // This first container is used only for reads. The two lookup lists outlive it and are
            // reused inside the per-line transactions.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var dal = scope.Resolve<CrudRepositoryBase>();
                {
                    // Order ids and line ids are filtered separately, so the query can also return
                    // other pairs. The lookup further down selects the exact order and line pair.
                    List<string> ids = list1.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    List<decimal?> lineIds = list1.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                    orderDetail = dal.GetByQueryAsync<shipping_order_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;
                    // Only order lines with a non-blank BOM_SKU need BOM rows. With no such line,
                    // bomIds is empty and no BOM update can happen.
                    var bomIds = orderDetail.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                    bomlist = dal.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
                }
            }
            using (var ctx = UnityTool.GetCreateChildContainer(ref wh))
            {
                var workContext = ctx.WorkContext as IWmsWorkContext;
                var save = workContext.Resolve<OutboundFunction>();
                var uow = workContext.Resolve<WMSUnitOfWork>();
                var dal = workContext.Resolve<CrudRepositoryBase>();

                LogEx.LogInfo(C.R("确认拣货:循环拣货信息"));
                var dto = workContext.Resolve<ShippingOrderRelatedData>();
                var pickProcessor = workContext.Resolve<PickProcessor>();
                pickProcessor.SetRelatedData(dto);
                // This check runs over the whole batch outside any try, so an exception here
                // leaves the method before any line is saved.
                pickProcessor.CheckPickInvs(list1);
                foreach (var item in list1)
                {
                    // Each pick line gets its own transaction, so a failure rolls back only that
                    // line. Lines committed earlier stay saved.
                    using (var trans = uow.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            LogEx.LogInfo(C.R("确认拣货:订单-" + item.SHIPPING_ORDER_ID + "-" + item.ORDER_LINE_ID + "开始拣货"));
                            var result = save.ExecutePickInfo(workContext, uow, item, loginUser.UserID);
                            LogEx.LogInfo(C.R("确认拣货:订单-" + item.SHIPPING_ORDER_ID + "-" + item.ORDER_LINE_ID + "拣货完成"));
                            // First throws if the detail is missing, but inside the try, so that
                            // line is reported as failed and rolled back.
                            shipping_order_detail detialData = orderDetail.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                            // Example: the detail has BOM_SKU B1, and bomlist holds the row (B1,
                            // main component Y, component S1). Picking SKU S1 runs the BOM update;
                            // picking S2 skips it.
                            if (bomlist.Any(a => a.BOM_ID == detialData.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == item.SKU_ID))
                            {
                                UpdatePickBomInfo(detialData, bomlist, false, new List<shipping_pick_detail>() { item }, dal);
                            }
                            // The unit of work is flushed while the transaction is still open,
                            // then the transaction commits. The result is recorded only after both
                            // succeed.
                            uow.Commit();
                            trans.Commit();
                            saveResult.Add(result);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // Resetting the unit of work discards this line's tracked changes,
                                // so the next line's Commit does not flush them again.
                                uow.ResetAndReload();
                                trans.Rollback();
                            }
                            catch (Exception ex2)
                            {
                                // A failure during cleanup is only logged, so the line's failure
                                // result below is still added.
                                LogExExt.LogFullException("确认拣货", ex2);
                            }
                            LogEx.LogInfo(C.R("确认拣货:订单-" + item.SHIPPING_ORDER_ID + "-" + item.ORDER_LINE_ID + "拣货失败【" + ex.Message + ex.InnerException + "】"));
                            saveResult.Add(new SyncResult
                            {
                                WH_ID = item.WH_ID,
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("OutboundInfoService_000149"), item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.ToString(), ex.Message)
                            });
                        }
                    }
                }
            }
            // Holds one entry per pick line, either the processing result or a failure naming the
            // order, the line and the message.
            return saveResult;
        }
        //取消拣货
        public List<SyncResult> CancelPick(string shippingorderids, RoleManage.DTO.WHConfigQueryDTO wh = null, Quantum.Framework.IWmsWorkContext unity2 = null)
        {
            var result = new List<SyncResult>();

            IWmsWorkContext ctx = null;
            // A caller's context is reused when given. Otherwise one is obtained from the
            // warehouse config.
            if (unity2 == null)
            {
                ctx = UnityTool.GetUnityContainer(ref wh);
            }
            else
            {
                ctx = unity2;
            }
            
            var shippingCrudRepository = ctx.Resolve<CrudRepository<shipping_order>>();
            var orderDetailCrudRepository = ctx.Resolve<CrudRepository<shipping_order_detail>>();
            var pickDetailCrudRepository = ctx.Resolve<CrudRepository<shipping_pick_detail>>();
            var waveCrudRepository = ctx.Resolve<CrudRepository<wave>>();
            var outboundCommonMethod = ctx.Resolve<OutboundCommonMethod>();
            var uow = ctx.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = ctx.Resolve<OutboundFunction>();
            // Empty entries are dropped, so "A,,B," yields A and B.
            var listKey = shippingorderids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            try
            {
                // Accepted order ids are kept twice: as a list for queries and as a comma-ended
                // string for the status and equipment calls.
                var orderlist = new { orderlist = new List<string>() };
                string orderids = string.Empty;
                var smodel = shippingCrudRepository.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID), true);
                foreach (shipping_order model in smodel)
                {
                    var waveModel = waveCrudRepository.GetByID(model.WAVE_ID);
                    // An order on a closed wave is rejected, and the failure carries the wave id
                    // instead of the order id.
                    if (waveModel != null && waveModel.WAVE_STATUS_SC == DTO.Enum.CommonStatus.Closed.ToString())
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = waveModel.WAVE_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000133")
                        });
                        continue;
                    }

                    if (model.ORDER_STATUS_SC == DTO.Enum.CommonStatus.Cancelled || model.ORDER_STATUS_SC == DTO.Enum.CommonStatus.Closed)
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = model.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000158")
                        });
                        continue;
                    }

                    try
                    {
                        // Any exception from the status check becomes a failure for this order
                        // only, and the loop moves on.
                        outboundFunction.CheckShippingOrderStatus(ctx, model.SHIPPING_ORDER_ID, DTO.Enum.OrderOptionStep.Pick, true, true);
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = model.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message

                        });
                        continue;
                    }

                    // Only orders that pass every check above reach the cancel step.
                    orderlist.orderlist.Add(model.SHIPPING_ORDER_ID);
                    orderids += model.SHIPPING_ORDER_ID + ",";
                }
                if (orderlist.orderlist.Count > 0)
                {

                    // Only details with a picked quantity above zero have anything to reverse.
                    List<shipping_pick_detail> list = pickDetailCrudRepository.GetByQuery(q => orderlist.orderlist.Contains(q.SHIPPING_ORDER_ID) && q.PICKED_QTY > 0, true);

                    var skuIds = list.Select(s => s.SKU_ID).Distinct().ToList();
                    List<SaveDelegate> saveList = new List<SaveDelegate>();
                    List<object> parameterlist = new List<object>();
                    foreach (var item in skuIds)
                    {
                        var obj = list.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID).ToList();
                        SaveDelegate s = new SaveDelegate(SaveCancelPick);
                        // Each parameter entry is one SKU's details, so every line of a SKU is
                        // handled inside a single task.
                        parameterlist.Add(obj);
                        saveList.Add(s);
                    }

                    #region 多线程
                    // The multi-task result extends the list, so any wave, status or check
                    // failures collected for skipped orders are kept alongside it.
                    result.AddRange(MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_pick_detail>(parameterlist, true, 0), (item, index) =>
                    {
                        // Each task reads the login user and session from UserContext and passes
                        // them and the warehouse config to SaveCancelPick.
                        return SaveCancelPick(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    }, null));
                    #endregion
                }

                // Empty only when no orders matched the ids, or orders were accepted, none were
                // rejected and no task returned a result.
                if (result.Count == 0)
                {
                    // The failure names the whole input string, because no single order can be
                    // blamed.
                    result.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000159"),
                    });
                    return result;
                }
                else
                {
                    // Every order was rejected, so no status update, history or commit takes
                    // place.
                    if (orderlist.orderlist.Count == 0)
                    {
                        return result;
                    }
                    // The trailing comma is cut: "A,B," becomes "A,B". The collected results are
                    // passed along, and a non-empty return is treated as an error text.
                    var updateresult = outboundFunction.UpdateOrderStatus(orderids.Substring(0, orderids.Length - 1), DTO.Enum.OrderOptionStep.Pick, true, result, wh);

                    if (!string.IsNullOrEmpty(updateresult))
                    {
                        // The error is added to the results, but the history, commit and follow-up
                        // calls below still run.
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = shippingorderids,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + updateresult,
                        });
                    }

                    foreach (var o in orderlist.orderlist)
                    {
                        //记录订单操作历史
                        outboundCommonMethod.ShippingOrderOperationNew(o, string.Empty, string.Empty, string.Empty,
                            "OutboundInfoService_000160", ctx, uow);
                    }
                    // The commit comes before the equipment call and the message. An exception in
                    // either is caught below after the data is already saved.
                    uow.Commit(true);
                    outboundFunction.ExecuteEquipmentPick(orderids.Substring(0, orderids.Length - 1), wh);
                    var loginuser = UserContext.GetLoginUser();
                    var usersessionid = UserContext.GetUserSessionID();
                    // The login user and session are read again and passed along with the accepted
                    // order ids.
                    ShippingCancelPickSendMessage(orderlist.orderlist, wh, loginuser, usersessionid);
                }


            }
            catch (Exception ex)
            {
                // Any unexpected exception yields one failure for the whole input string, added
                // after whatever results were already collected.
                result.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message,
                });
                return result;
            }
            return result;
        }
    }
}
