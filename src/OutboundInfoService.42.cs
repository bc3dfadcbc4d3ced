/*
 * Cancels picking for chosen pick lines of a shipping order. DetailCancelPick checks that the
 * order can still change at the pick step, loads the picked lines and forms one batch per SKU. It
 * hands the batches to ThreadExecLimit, which calls SaveCancelPick for each. SaveCancelPick
 * reverses every pick line in its own child container and transaction, clears packing and BOM pick
 * data where they apply, and returns one SyncResult per line. DetailCancelPick then logs the
 * operation, recomputes the order header status from those results, syncs the equipment order,
 * sends a release message and folds every result into one summary string.
 */
using AutoMapper.Configuration.Annotations;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.Dynamic;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.QueryingParse;
using Quantum.Framework.WebApp.Utility.JSTreeViewer;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BusinessCache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.FlowEngine;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogMod;
using Quantum.FrameWorkCore.SafetyEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebApp.JSTreeViewer;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.Model;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WMS7.QueryModel;
using SCM.Infrastructure.Utility;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Plan;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        /// <summary>
        /// 明细取消拣货
        /// </summary>
        public string DetailCancelPick(string shippingorderid, string pickids, WHConfigQueryDTO wh = null)
        {
            // Results with an empty DATA_LINE_ID describe the whole order (header), and the rest
            // describe single order lines; the summary at the end relies on this split.
            List<SyncResult> synclist = new List<SyncResult>();
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            var ShippingOrderEntity = context.Resolve<CrudRepository<shipping_order>>();
            var ShippingOrderDetailEntity = context.Resolve<CrudRepository<shipping_order_detail>>();
            var ShipPickEntiy = context.Resolve<CrudRepository<shipping_pick_detail>>();
            var OutboundCommonEntiy = context.Resolve<OutboundCommonMethod>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
            // Pick ids arrive comma separated and empty items are dropped, so "a,,b" yields two
            // ids.
            List<string> listKey = pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var outfunction = context.Resolve<OutboundFunction>();
            try
            {
                //校验操作状态
                try
                {
                    // A status check failure ends the call at once with its message, before any
                    // pick line is touched.
                    outfunction.CheckShippingOrderStatus(context, shippingorderid, OrderOptionStep.Pick);
                }
                catch (Exception ex)
                {
                    synclist.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                    return synclist.FirstOrDefault().ERROR_MSG;
                }

                //获取拣货单数据
                List<shipping_pick_detail> pinkmsg = ShipPickEntiy.GetByQuery(q => listKey.Contains(q.PICK_ID) && q.PICKED_QTY > 0);
                // Only lines of the given ids with a picked quantity above zero are loaded, so
                // unpicked or unknown ids produce no result at all.
                List<string> Shippingskuids = pinkmsg.Select(s => s.SKU_ID).Distinct().ToList();
                //拣货任务分批处理保存
                List<SaveDelegate> syncDelegates = new List<SaveDelegate>();//线程列表1
                List<object> infos = new List<object>();//线程传入参数
                List<IAsyncResult> ar_s = new List<IAsyncResult>();//线程执行结果
                foreach (string item in Shippingskuids)
                {
                    List<shipping_pick_detail> listinfo = pinkmsg.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString() ).ToList();
                    SaveDelegate syncDelegate = new SaveDelegate(SaveCancelPick);
                    infos.Add(listinfo);
                    syncDelegates.Add(syncDelegate);
                }
                // Each item in infos is one SKU's list of pick lines, and SaveCancelPick gets the
                // login user and session id as arguments so it can set them itself. The results
                // returned for the batches become synclist.
                synclist = infos.ThreadExecLimit<shipping_pick_detail>(true).GetResult<object, SyncResult>((o, index) => SaveCancelPick(o, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh), null);

                // An empty result means no picked line was processed, so the log, the status
                // update, the equipment sync and the message are all skipped.
                if (synclist.Count == 0)
                {
                    return C.R("OutboundInfoService_000159");
                }

                var curLine = pinkmsg.Select(x => x.ORDER_LINE_ID);
                // The log lists the line ids of every loaded pick line, including lines whose
                // cancellation failed.
                this.ShippingOrderOperationNew(shippingorderid,
                    "OutboundInfoService_000032",
                    string.Join(",", curLine.ToArray()) + "{1},{2}",
                    "VAS_001310,OutboundInfoService_000161",
                    "SHIPPING_ORDER");

                //修改单头状态
                string msg = outfunction.UpdateOrderStatus(shippingorderid, OrderOptionStep.Pick, true, synclist, wh);
                // A status update problem is kept as a header failure, but the equipment sync and
                // the release message below still run.
                if (!string.IsNullOrEmpty(msg))
                {
                    synclist.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = $"{C.R("VAS_000273")},{C.R("VAS_000274")}:{msg}"
                    });
                }

                //同步修改设备2.0出库单
                outfunction.ExecuteEquipmentPick(shippingorderid, wh: wh);

                //发送消息，通知智能WES释放库存
                var loginUser = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();
                // The order id is split on commas because the message method takes a list of order
                // ids.
                ShippingCancelPickSendMessage(shippingorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(), wh, loginUser, sessionId);
            }
            catch (Exception ex)
            {
                // An exception after the status check becomes a header failure, and the line
                // results already gathered are kept for the summary.
                synclist.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = $"{C.R("VAS_000274")}:{ex.Message}"
                });
            }
            // sync holds the failed line results and head holds the failed header results.
            var sync = synclist.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var head = synclist.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            if (sync.Count > 0)
            {
                var yes = synclist.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // Example: 3 successful lines, 1 failed line and 1 header failure give the
                // arguments 4, 3 and 1, then the line messages followed by the header messages.
                return string.Format(C.R("OutboundInfoService_000141"), synclist.Count - head.Count, yes.Count, sync.Count, string.Join(";", sync.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", head.Select(s => s.ERROR_MSG).ToArray()));
            }
            else if (head.Count > 0)
            {
                // With no failed lines, only the header messages are returned, joined by
                // semicolons.
                return string.Join(";", head.Select(s => s.ERROR_MSG).ToArray());
            }
            else
            {
                // An empty string tells the caller that everything succeeded.
                return "";
            }
        }

        /// <summary>
        /// 拣货单作废
        /// </summary>
        public List<SyncResult> SaveCancelPick(object obj, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            // Holds one result for each pick line in the batch, whether it succeeded or failed.
            List<SyncResult> synclist = new List<SyncResult>();
            // Sets the login user and session for this execution so that the code called below
            // sees the caller's identity.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var pin = obj as List<shipping_pick_detail>;
            var pickMaster = new List<bom_detail>();
            var issuemaster = new List<shipping_order_detail>();
            using (var context2 = UnityTool.GetCreateChildContainer(ref wh))
            {
                var distinctIds = pin.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var linelistIds = pin.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                var crudRepository = context2.Resolve<CrudRepositoryBase>();
                issuemaster = crudRepository.GetByQueryAsync<shipping_order_detail>(q => distinctIds.Contains(q.SHIPPING_ORDER_ID) && linelistIds.Contains(q.LINE_ID)).Result;
                // Only lines with a BOM SKU contribute, and their BOM detail rows load once for
                // the whole batch.
                var bomids = issuemaster.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                pickMaster = crudRepository.GetByQueryAsync<bom_detail>(q => bomids.Contains(q.BOM_ID)).Result;
            }
            foreach (var item in pin)
            {
                // A fresh child container per line gives each line its own unit of work and
                // transaction, so a failure rolls back that line only.
                using (var context2 = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var context = context2.WorkContext as IWmsWorkContext;
                    ShippingContainerService ssss = new ShippingContainerService(context);
                    // Container detail rows for this pick are searched with a page size of 9999.
                    var nn = ssss.SearchDetail(CommonMethod.BuildSearchParameters(9999, new ConditionItem() { Field = "PICK_ID", Value = item.PICK_ID }));
                    if (nn.Count > 0)
                    {
                        // A reviewed quantity on any container line of this pick blocks cancelling
                        // it. It is recorded as a failure for this line, and later lines of this
                        // SKU batch are still processed.
                        bool pickQty = nn.Any(n => n.REVIEW_QTY > 0);
                        if (pickQty)
                        {
                            synclist.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.ORDER_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000162") });
                            continue;
                        }
                    }
                    var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
                    var ShipPickEntiy = context.Resolve<CrudRepositoryBase>();
                    var outfunction = context.Resolve<OutboundFunction>();
                    //事务
                    IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        SyncResult res = new SyncResult();
                        // The pick is cancelled first, and container and BOM cleanup then run
                        // inside the same transaction.
                        res = outfunction.ExecuteCancelPickinfo(context, unitOfWork, item, loginUser.UserID);
                        //拆箱内逻辑
                        if (nn.Count > 0)
                        {
                            //清除装箱数据
                            var nnl = nn.GroupBy(n => n.SHIPPING_CONTAINER_ID);
                            // Containers in New status can always be unpacked, and the setting
                            // read here adds PartPick and Pick when its trimmed value is "Y".
                            var unBoxStautes = new List<int> { ShippingContainerStatus.New };
                            var owner_pick = CacheMethod.GetSetting("SYS-Tbrarito-10002", unity: context);
                            if (owner_pick != null && !string.IsNullOrEmpty(owner_pick.VALUE) && owner_pick.VALUE.Trim() == "Y")
                            {
                                unBoxStautes.Add(ShippingContainerStatus.PartPick);
                                unBoxStautes.Add(ShippingContainerStatus.Pick);
                            }
                            foreach (var cc in nnl)
                            {
                                // SetData selects the container before DeleteDetails removes that
                                // container's rows for this pick, limited to the allowed statuses.
                                ssss.SetData(cc.Key);
                                ssss.DeleteDetails(cc.ToList(), unBoxStautes);
                            }
                            //清除拣货单相关联数据。
                            var pickinfo = ShipPickEntiy.GetByID<shipping_pick_detail>(item.PICK_ID);
                            // The pick detail is reloaded by id, its flags are reset against the
                            // container rows, and it is saved.
                            ssss.ResetPickFlag(pickinfo, nn);
                            ShipPickEntiy.Update(pickinfo);
                        }
                        // First throws when no order detail matches both ids. The catch below then
                        // rolls back and marks the line as failed.
                        var detialData = issuemaster.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                        // BOM pick data is updated only when this SKU is a main component of the
                        // BOM on the order line.
                        if (pickMaster.Any(a => a.BOM_ID == detialData.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == item.SKU_ID))
                        {
                            UpdatePickBomInfo(detialData, pickMaster, true, new List<shipping_pick_detail> { item }, ShipPickEntiy);
                        }

                        // The unit of work is committed before the transaction so its pending
                        // changes are written inside the transaction.
                        unitOfWork.Commit();
                        transaction.Commit();
                        synclist.Add(res);

                    }
                    catch (Exception ex)
                    {
                        // Any failure rolls back only this line, records its message, and the loop
                        // continues with the next line.
                        transaction.Rollback();
                        synclist.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.ORDER_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                    finally
                    {
                        transaction.Dispose();
                    }
                }

            }
            // The batch results are returned to DetailCancelPick, which merges them with the other
            // batches.
            return synclist;
        }
    }
}
