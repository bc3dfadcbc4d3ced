/*
 * Ships a comma-separated batch of shipping orders and reports the outcome as a list of SyncResult
 * entries. Each order id is locked first, and the loaded orders are screened for a closed wave,
 * cancellation and header status. Picked lines of the remaining orders are checked against
 * serial-number scan history. Those lines are then grouped by SKU and saved in parallel through
 * SaveShippingInfo, each task getting the user and session captured on the calling thread. If any
 * entry succeeded, order statuses are updated, change messages and an operation record per order
 * are queued, and the unit of work is committed before stock and personal messages go out.
 */
using SCM.WMS7.DTO.Other.WorkBench.QueryDTO;
using SCM.WMS7.DTO;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheEx;
using Quantum.FrameWorkCore.CommonExtensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions.General;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SimpleCache;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.MessageQueue.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Interface.Rule;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.VMI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// OutboundInfo类
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 发货检查并发货更新
        /// <summary>
        /// 发货检查并发货更新
        /// </summary>
        /// <param name="shippingorderids">出货单Id集合，多个用逗号分开</param>
        /// <returns>返回处理结果，空为处理成功，其他为错误信息</returns>
        public List<SyncResult> Shipping(string shippingorderids, ShippingCondition condition, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, string operationType = "SHIPPING_ORDER")
        {
            // Defaulting the condition means later reads such as condition.AppointShippingDate and
            // condition.IsSkipShippingRule, and the parallel SaveShippingInfo calls, never see a
            // null condition.
            if (condition == null)
            {
                condition = new ShippingCondition();
            }
            List<SyncResult> result = new List<SyncResult>();

            //出库单集合
            List<string> orderlist = shippingorderids.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();

            // wh is passed by ref, so the container lookup can assign it; every later use of wh
            // (SKU check, parallel saves, status update, messages) sees the value left here.
            IWmsWorkContext unitworkcontainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<shipping_order> soRepository = unitworkcontainer.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> sodtRepository = unitworkcontainer.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_pick_detail> spdRepository = unitworkcontainer.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepositoryBase commonrepository = unitworkcontainer.Resolve<CrudRepositoryBase>();
            CrudRepository<wave> waverepository = unitworkcontainer.Resolve<CrudRepository<wave>>();
            OutboundCommonMethod outboundCommonMethod = unitworkcontainer.Resolve<OutboundCommonMethod>();

            // The unit of work is resolved from the same container as the repositories above and
            // is committed once near the end, after the operation records are written.
            UnitOfWork<scmwmsContext> unitOfWork = unitworkcontainer.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundFunction outboundFunction = unitworkcontainer.Resolve<OutboundFunction>();

            IShippingOrderProcessService shippingOrderProcessService = unitworkcontainer.Resolve<IShippingOrderProcessService>();

            // The user and session id are read here on the calling thread and passed explicitly
            // into every parallel SaveShippingInfo call and into ShippingSendMessage.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            try
            {
                var processOrderIds = new List<string>();
                // One lock manager named "Shipping" covers the whole batch; all following work
                // happens inside its using block.
                using (var cmd = FunctionStatusProxyService.QuantumLockManagerProxy
                                                .GetQuantumLockManager("Shipping"))
                {
                    // Locks are scoped to the warehouse gid taken from this container.
                    cmd.SetWhId(CommonMethod.GetWhGid(unitworkcontainer));
                    // The expiry passed is 1000 * 60 * 60 = 3,600,000.
                    cmd.SetExpireTime(1000 * 60 * 60);

                    foreach (string shippingorderid in orderlist)
                    {
                        // Init selects the order id, and Lock then takes the lock on it; the two
                        // must be called in this order for each id.
                        cmd.Init(shippingorderid);
                        try
                        {
                            // An id whose Lock throws is reported with that exception's message
                            // and left out of processOrderIds, so the other ids still proceed.
                            cmd.Lock();
                            processOrderIds.Add(shippingorderid);
                        }
                        catch (Exception ex)
                        {
                            result.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA_ID = shippingorderid,
                                ERROR_MSG = ex.Message,
                            });
                        }
                    }

                    // When no id could be locked, only the lock failures are returned and nothing
                    // is read or saved.
                    if (processOrderIds.Count == 0)
                    {
                        return result;
                    }

                    var shippingorder = new List<string>();
                    //查询出库单
                    var soList = soRepository.GetByQuery(h => processOrderIds.Contains(h.SHIPPING_ORDER_ID), true, false);
                    //拦截已取消的作业
                    outboundFunction.InterceptOrderByCancelOrderRecord(unitworkcontainer, soList, "Shipping", true);
                    // Only orders actually loaded are screened; a locked id with no matching row
                    // gets no result entry here.
                    foreach (shipping_order shippingOrder in soList)
                    {
                        // The process service runs for every loaded order before the checks below,
                        // so it also runs for orders those checks reject.
                        shippingOrderProcessService.Shipping(shippingOrder);
                        // A closed wave is tested first; its failure entry carries the wave id as
                        // DATA_ID, not the order id.
                        var wh_temp = waverepository.GetByID(shippingOrder.WAVE_ID);
                        if (wh_temp != null && wh_temp.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = wh_temp.WAVE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R("OutboundInfoService_000133")
                            });
                            continue;
                        }
                        else if (shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                        {
                            // The first matching check wins: closed wave, then cancelled or closed
                            // status, then the IS_CANCEL flag, then the header status check.
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R("OutboundInfoService_000174")
                            });
                            continue;
                        }
                        else if (shippingOrder.IS_CANCEL == "Y")
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R("OutboundInfoService_001133")
                            });
                            continue;
                        }
                        else
                        {
                            //单头检查
                            try
                            {
                                // CheckShippingOrderStatus signals rejection by throwing; its
                                // message becomes the error text and the order is skipped.
                                outboundFunction.CheckShippingOrderStatus(unitworkcontainer, shippingOrder.SHIPPING_ORDER_ID, OrderOptionStep.Shipping);
                            }
                            catch (Exception ex)
                            {
                                result.Add(new SyncResult()
                                {
                                    WH_ID = "",
                                    DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = ex.Message,
                                });
                                continue;
                            }
                        }
                        //单身的可以发货拣货明细
                        shippingorder.Add(shippingOrder.SHIPPING_ORDER_ID);
                    }
                    // pickdetail stays null when the accepted orders have no pick lines at all,
                    // which the next check treats the same as no picked lines.
                    List<shipping_pick_detail> pickdetail = null;

                    // Despite its name, waveList holds every pick line of the accepted orders,
                    // including lines with nothing picked; the serial check below sums over all of
                    // them.
                    var waveList = spdRepository.GetByQuery(h => shippingorder.Contains(h.SHIPPING_ORDER_ID), true, false);
                    if (waveList.Any())
                    {
                        // The SKU enable check gets all SKU ids but the owner of the first line
                        // only; an exception here reaches the outer catch and fails the whole
                        // batch.
                        outboundFunction.CheckSkuEnableStatu(waveList.Select(p => p.SKU_ID).ToList()
                            , waveList.FirstOrDefault().OWNER_ID, wh);
                        // Only lines with PICKED_QTY greater than 0 are passed on to be shipped.
                        pickdetail = waveList.Where(w => w.PICKED_QTY > 0).ToList();
                    }

                    // With nothing picked, a single failure without DATA_ID is returned after the
                    // orders' cancel-flag messages are sent.
                    if (pickdetail == null || !pickdetail.Any())
                    {
                        result.Add(new SyncResult()
                        {
                            WH_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000175")
                        });
                        //消息队列
                        outboundFunction.CancelFlagOrderSendPersonalMessage(soList);

                        return result;
                    }

                    // The shipping_udf rows are read once for all accepted orders; the serial
                    // check looks up SO_UDF23 in them.
                    var orderrulelist = commonrepository.GetByQuery<shipping_udf>(n => shippingorder.Contains(n.SHIPPING_ORDER_ID), true, false);

                    //序列号服务
                    ShippingSerialService shippingSerialService = new ShippingSerialService(unitworkcontainer);

                    var groupRes = waveList.GroupBy(g => g.SHIPPING_ORDER_ID);

                    // Accepted orders with no pick line at all are dropped and reported; e.g.
                    // accepted {A, B, C} with pick lines only for A and C gives except = {B}.
                    var except = shippingorder.Except(groupRes.Select(x => x.Key)).ToList();
                    if (!StringHelper.IsEmpty(except))
                    {
                        shippingorder.RemoveAll(except);
                        foreach (var se in except)
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = se,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("单号：{0},不存在可以发货的拣货明细"), se)
                            });
                        }
                    }

                    //序列号匹配箱记录历史
                    var cartonserialhistorylist = commonrepository.GetQueryableByQuery<shipping_serial_detail_history>(q => shippingorder.Contains(q.SHIPPING_ORDER_ID), false).Select(s => new ShippingSerialDetailHistoryQueryDTO()
                    {
                        SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = s.ORDER_LINE_ID,
                        SERIAL_GUID = s.SERIAL_GUID,
                        SERIAL_NO = s.SERIAL_NO,
                        CARTON_NUMBER = s.CARTON_NUMBER,
                        LPN_ID = s.LPN_ID,
                        SHIPPING_SERIAL_STATUS = s.SHIPPING_SERIAL_STATUS,
                        OWNER_ID = s.OWNER_ID,
                        SKU_ID = s.SKU_ID,
                        PACK_QTY = s.PACK_QTY
                    }).ToList();

                    // Serial-number check per order: when scanning is required, the scanned serial
                    // quantity must equal the order's picked plus shipped quantity for serial
                    // SKUs.
                    foreach (var item in groupRes)
                    {
                        if (item.Any())
                        {
                            var ordermodel = orderrulelist.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.Key);
                            // SetProcessData must run before IsAllowWithoutScan is read, because
                            // it sets the order and owner that the flag is evaluated for.
                            shippingSerialService.SetProcessData(item.Key, item.First().OWNER_ID, null);
                            if (shippingSerialService.IsAllowWithoutScan == false)
                            {
                                // The check is skipped when the order has no shipping_udf row or
                                // its SO_UDF23 is "Y".
                                if (ordermodel != null && ordermodel.SO_UDF23 != "Y")
                                {
                                    //检查该出库单所有的需校验序列号的SKU在拣货明细的数量总和和在拣货扫描明细中的数量总和是否相等
                                    var ownerid = string.IsNullOrEmpty(item.First().SKU_OWNER_ID) ? item.First().OWNER_ID : item.First().SKU_OWNER_ID;
                                    // Serial SKUs are looked up under SKU_OWNER_ID of the order's
                                    // first line, falling back to its OWNER_ID when that is empty.
                                    var skuids = item.ToList().Select(s => s.SKU_ID).Distinct().ToList();
                                    var skulist = commonrepository.GetByQuery<sku_rule>(q => q.OWNER_ID == ownerid && skuids.Contains(q.SKU_ID) && q.IS_SERIAL == "Y", true, false);
                                    if (skulist.Any())
                                    {
                                        var serialSkuids = skulist.Select(s => s.SKU_ID).ToList();
                                        var serial = cartonserialhistorylist.Where(w => w.SHIPPING_ORDER_ID == item.Key && serialSkuids.Contains(w.SKU_ID)).ToList();
                                        var pick = waveList.Where(w => w.SHIPPING_ORDER_ID == item.Key && serialSkuids.Contains(w.SKU_ID)).ToList();
                                        // A history row whose PACK_QTY reads as 0 through
                                        // GetDecValue counts as 1. Rows with PACK_QTY 0, 0, 5 sum
                                        // to 7, which matches pick lines with picked 4/shipped 0
                                        // and picked 2/shipped 1 (4 + 2 + 1 = 7).
                                        var check = serial.Sum(n => CommonMethod.GetDecValue(n.PACK_QTY) == 0 ? 1 : n.PACK_QTY) == pick.Sum(s => s.PICKED_QTY + s.SHIPPED_QTY);
                                        if (!check)
                                        {
                                            // A failing order is taken out of both shippingorder
                                            // and pickdetail, so it is neither saved nor
                                            // status-updated.
                                            shippingorder.Remove(item.Key);
                                            pickdetail = pickdetail.Where(w => w.SHIPPING_ORDER_ID != item.Key).ToList();
                                            result.Add(new SyncResult()
                                            {
                                                WH_ID = "",
                                                DATA_ID = item.Key,
                                                DATA_LINE_ID = "",
                                                IS_OK = "N",
                                                ERROR_MSG = string.Format(C.R("单号：{0},序列号发货,序列号数量必须与拣货数量相等"), item.Key)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // shippingorderids is rebuilt from the surviving orders, so the status update,
                    // later failure entries and the catch block all name only those orders.
                    shippingorderids = string.Join(",", shippingorder.ToArray());

                    //查出所有拣货明细涉及到的SKU
                    var skuids_pd = pickdetail.Select(s => s.SKU_ID).Distinct().ToList();

                    List<SaveWithConditionDelegate> methods = new List<SaveWithConditionDelegate>();
                    List<object> actionParams = new List<object>();
                    List<IAsyncResult> asyncResults = new List<IAsyncResult>();


                    foreach (var item in skuids_pd)
                    {
                        var pickdetail_temp = pickdetail.Where(o => o.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();

                        SaveWithConditionDelegate saveWorkReceipt = SaveShippingInfo;

                        actionParams.Add(pickdetail_temp);
                        methods.Add(saveWorkReceipt);
                    }
                    // Each task runs the SaveShippingInfo work collected above (saveWorkReceipt) on its
                    // SKU's lines, with the user captured before the threads start.
                    IEnumerable<SyncResult> multires = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_pick_detail>(actionParams, true),
                        (p, i) => SaveShippingInfo(p, user, userssid, wh, condition));

                    // The per-SKU save results are appended after any lock, screening and serial
                    // failures already in the list.
                    result.AddRange(multires);

                    // The list is empty here only if nothing was rejected earlier and the SKU
                    // tasks returned no entries.
                    if (result.Count == 0)
                    {
                        result.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = shippingorderids,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000175")
                        });
                        //消息队列
                        outboundFunction.CancelFlagOrderSendPersonalMessage(soList);
                        return result;
                    }

                    // Any "Y" entry triggers the follow-up work for all surviving orders, even
                    // when other lines failed.
                    if (result.Any(n => n.IS_OK == "Y"))
                    {
                        //更新单据状态
                        var str = outboundFunction.UpdateOrderStatus(shippingorderids, OrderOptionStep.Shipping, false, result, wh, condition.AppointShippingDate);
                        // A non-empty string from UpdateOrderStatus is reported as a failure
                        // entry, but the follow-up work below still runs.
                        if (!string.IsNullOrEmpty(str))
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = shippingorderids,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + str
                            });
                        }
                        //异步多线程实时同步
                        ScopedTask.Run((unity) =>
                        {
                            //更新出库单信息
                            foreach (string tempid in shippingorder)
                            {
                                UpdateBatchOrder(tempid);
                            }

                            //免费仓储
                            shippingorder.ForEach(f => new ChargeVasJob(unity).FreeStorageCharge(f));//免费仓储手工收费，定时器
                        });
                        // Change messages go out for every loaded order, including ones rejected
                        // by the screening above.
                        foreach (var kv in soList)
                        {
                            // Each order gets its own anonymous object, so every queued task sends
                            // the values of its own order.
                            var shippingDto = new { kv.SHIPPING_ORDER_ID, kv.WH_ID };
                            ScopedTask.Run((unity) =>
                                       unity.Resolve<SCM.Message.Service.MessageService>().Send(ActionType.ShippingOrder_Change_Add, shippingDto)
                                       );
                            // The edit DTO is mapped here on the calling thread before its task is
                            // queued.
                            var shippingOrderEdit = Mapper.Map<shipping_order, ShippingOrderEditDTO>(kv);
                            ScopedTask.Run((unity) =>
                                       unity.Resolve<SCM.Message.Service.MessageService>().Send(ActionType.ShippingOrder_Change_Modify, shippingOrderEdit)
                                       );
                        }
                        foreach (string orderno in shippingorder)
                        {
                            string ruleCode = "BaseInfoService_000072";

                            // condition is never null here because it was defaulted at the start;
                            // IsSkipShippingRule switches the recorded rule code to
                            // "CompulsoryDelivery".
                            if (condition != null && condition.IsSkipShippingRule)
                            {
                                ruleCode = "CompulsoryDelivery";
                            }

                            // An operation record is written for each surviving order before the
                            // single commit below.
                            outboundCommonMethod.ShippingOrderOperationNew(orderno, "", ruleCode, "", "OutboundInfoService_000177",
                                unitworkcontainer, unitOfWork, operationType: "SHIPPING_ORDER");
                        }
                        // Committing before the messages below means they are sent only once the
                        // saved changes are persisted.
                        unitOfWork.Commit(true);

                        ShippingSendMessage(soList, shippingorder, wh, user, userssid);
                        // Inventory change messages carry the SKUs and pick lines that were sent
                        // to the saves, including lines whose save failed.
                        CommonMethod.SendInvChangeMessage(skuids_pd, "ShippingOk", pickdetail.Select(d => (object)d).ToList());
                        outboundFunction.CancelFlagOrderSendPersonalMessage(soList);
                        SendMessage(unitworkcontainer);
                    }
                }
            }
            catch (Exception es)
            {
                // Any exception inside the main block is logged and returned as one failure whose
                // DATA_ID lists the order ids held at that moment.
                LogEx.LogError(es);
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + es.Message
                });
            }
            // The returned list mixes lock, screening, serial, save and status entries; a caller
            // must check IS_OK on each entry.
            return result;
        }
        #endregion 发货检查并发货更新

        /// <summary>
        /// Real-time synchronisation of a shipping order (异步实时同步) to a target the tree shows nowhere.
        /// </summary>
        private void UpdateBatchOrder(string shippingOrderId)
        {
            throw new NotSupportedException("OutboundInfoService.UpdateBatchOrder is not in this tree.");
        }
    }
}
