/*
 * Allocates stock to the given shipping orders, optionally limited to the given line IDs, and
 * returns one pass/fail result per allocation pass or per failed batch. The order IDs are sorted
 * and processed in batches, and each batch gets its own child container, unit of work, data
 * preparer and interception manager. Within a batch, orders are grouped by owner. SKU info is
 * cached for each owner, interception runs for every order in the group, and then each open line
 * is allocated in its own transaction. For BOM orders, the allocations of the main component line
 * are kept so that later component lines follow its locations with quantities scaled by the BOM
 * ratio.
 */
using SCM.WMS7.DTO;
using Autofac;
using FluentFTP.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Nest;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Exceptions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.CommonModels.Enums;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionManager;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.Dto.DataDictionary;
using SCM.Contract.ConvertValue.Enum.TMS;
using SCM.Contract.Log.dto.Query;
using SCM.Contract.Message.Dto.Request;
using SCM.Contract.RoleManage.MethodArgModels;
using SCM.Contract.TMS7.Dto.MultiStore;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customizes;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AsyncData;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.Http;
using SCM.WMS7.Service.Common.ListFilter.EntityFilter;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.OrderInterception.Rules;
using SCM.WMS7.Service.Common.Others;
using SCM.WMS7.Service.Common.Schedule;
using SCM.WMS7.Service.Common.SyncData;
using SCM.WMS7.Service.DAO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 指定单据进行拣配
        /// </summary>
        private List<SyncResult> Allocate(List<string> shippingOrderIds, List<decimal> lineIds, WHConfigQueryDTO wh)
        {
            // Accumulates across all batches; a single order line can add several entries, one per
            // location group it is allocated against.
            List<SyncResult> syncResults = new List<SyncResult>();
            // Built from the sorted IDs with a size argument of 100; the loop below pulls one
            // chunk per iteration until IsProcessEnd is set.
            BatchProcess<string> process = new BatchProcess<string>(shippingOrderIds.OrderBy(n => n).ToArray(), 100);
            // The user and session ID are captured once, outside the batches, so the background
            // log task at the end of each pass uses these values.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string userSessionId = UserContext.GetUserSessionID();
            // Passed through to ExecuteAllocateInfo for every allocation pass.
            string dbtype = wh.WH_DATABASE_TYPE;
            while (!process.IsProcessEnd)
            {
                List<string> tempIds = process.GetProcessData();
                // Each batch gets a fresh child container, so its context, caches and resolved
                // services are disposed before the next batch starts.
                using (var unity = UnityTool.GetCreateChildContainer(wh))
                {
                    IWmsWorkContext workContext = unity.WorkContext as IWmsWorkContext;
                    UnitOfWork<scmwmsContext> context = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                    CacheOwnerInfo cacheOwnerInfo = workContext.Resolve<CacheOwnerInfo>();
                    OutboundDataPrepare dataPrepare = new OutboundDataPrepare(workContext);
                    OutboundFunction outbound = workContext.Resolve<OutboundFunction>();
                    var crudBase = workContext.Resolve<CrudRepositoryBase>();
                    var manager = workContext.Resolve<IOrderInterceptionManager>();
                    var provide = workContext.Resolve<IOutboundProcessDataProvide>();
                    // The manager must be initialised for the outbound module and given the
                    // provider before Intercept is called per order further down.
                    manager.Init(SCM.WMS7.DTO.Enum.Module.Outbound);
                    manager.SetProvide(provide);
                    try
                    {
                        List<shipping_order> shippingOrders = new List<shipping_order>();
                        List<shipping_order_detail> shippingOrderDetails = new List<shipping_order_detail>();
                        List<shipping_process> shippingProcesses = new List<shipping_process>();
                        List<shipping_process_list> shippingProcessLists = new List<shipping_process_list>();
                        List<shipping_trade_partner> shippingTradePartners = new List<shipping_trade_partner>();
                        List<shipping_transport> shippingTransports = new List<shipping_transport>();
                        List<shipping_udf> shippingUdfs = new List<shipping_udf>();
                        // Init fills the passed lists in place for this batch, restricted by
                        // lineIds; the null arguments are data sets this allocation does not use.
                        dataPrepare.Init(tempIds, shippingOrders, shippingProcesses, shippingProcessLists, shippingTradePartners, shippingTransports, shippingUdfs, null, null, null, null, 
                            null, shippingOrderDetails, lineIds);

                        //一笔笔拣配
                        Dictionary<string, shipping_order_detail[]> shippingOrderDetailsDic = shippingOrderDetails.Where(q => q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY > 0 
                            && q.ORDER_STATUS_SC != CommonStatus.Closed).GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToArray());
                        // Only lines with open quantity that are not Closed remain. For example,
                        // order 10, allocated 3, picked 2, shipped 0 gives 5 > 0, so the line is
                        // kept. Orders with no open line are absent from the dictionary, which is
                        // why later loops check ContainsKey.
                        var tempshippingOrderDetails = shippingOrderDetailsDic.SelectMany(s => s.Value).ToList();
                        List<bom_detail> bomDetails = new List<bom_detail>();
                        List<lpn_bom> lpnBoms = new List<lpn_bom>();

                        //参考WMS6.0兼容拣配
                        List<v_shipping_detail_list> vShippingDetailsList = new List<v_shipping_detail_list>();

                        // BOM IDs come only from open lines; if none carry a BOM_SKU, the list is
                        // empty and the BOM queries below match nothing.
                        var bomIds = tempshippingOrderDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();

                        // Blocks synchronously on the async query.
                        bomDetails = crudBase.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
                        // Loads the lpn_bom records for these BOMs whose complete-set status is
                        // not Uniform; they are handed to CheckMathCaseAllocate.
                        lpnBoms = crudBase.GetByQuery<lpn_bom>(q => bomIds.Contains(q.BOM_ID) && q.COMPLETE_SET_STATUS != CompleteSetStatus.Uniform);

                        var ids = tempshippingOrderDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                        //参考WMS6.0兼容拣配
                        var templineIds = tempshippingOrderDetails.Select(s => s.LINE_ID).Distinct().ToList();
                        // View rows keyed by order and line; the First lookup per line relies on a
                        // row existing for every open line.
                        vShippingDetailsList = crudBase.GetByQueryAsync<v_shipping_detail_list>(q => ids.Contains(q.SHIPPING_ORDER_ID) && templineIds.Contains(q.LINE_ID)).Result;

                        // Stock-up rows for all orders in the batch, filtered per order line when
                        // passed to CheckMathCaseAllocate.
                        var vStockUps = crudBase.GetByQueryAsync<shipping_stockup_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID)).Result;

                        // Groups by SKU owner when it is set, otherwise by the order owner.
                        foreach(var ownerGroup in shippingOrders.GroupBy(n => n.SKU_OWNER_ID ?? n.OWNER_ID))
                        {
                            string owner = ownerGroup.Key;
                            shipping_order[] tempOrders = ownerGroup.ToArray();
                            List<string> skids = new List<string>(shippingOrderDetails.Count);

                            foreach(var tempOrder in tempOrders)
                            {
                                if (shippingOrderDetailsDic.ContainsKey(tempOrder.SHIPPING_ORDER_ID))
                                    skids.AddRange(shippingOrderDetailsDic[tempOrder.SHIPPING_ORDER_ID].Select(n => n.SKU_ID).Distinct());
                            }
                            // Caches SKU info for every distinct SKU on the group's open lines
                            // before interception and allocation run for that owner.
                            cacheOwnerInfo.CacheOutboundSkuInfos(owner, skids.Distinct().ToArray());

                            foreach (var tempOrder in tempOrders)
                            {
                                if (!shippingOrderDetailsDic.ContainsKey(tempOrder.SHIPPING_ORDER_ID))
                                    continue;
                                // The provider holds one order's lines at a time, so it is reset
                                // immediately before each Intercept call; interception finishes
                                // for the whole owner group before any allocation starts.
                                provide.SetProcessData(shippingOrderDetailsDic[tempOrder.SHIPPING_ORDER_ID].ToList());
                                manager.Intercept(tempOrder.SHIPPING_ORDER_ID);
                            }
                            foreach (var tempOrder in tempOrders)
                            {
                                if (shippingOrderDetailsDic.ContainsKey(tempOrder.SHIPPING_ORDER_ID))
                                {
                                    var details = shippingOrderDetailsDic[tempOrder.SHIPPING_ORDER_ID].ToList();

                                    // If any line on the order carries a BOM_SKU, the lines are
                                    // grouped by BOM_SKU, otherwise by SKU_ID, and then flattened
                                    // back into one list in group order.
                                    details = GroupDetails(details, details.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)) ? "BOM_SKU" : "SKU_ID").SelectMany(s => s.ToList()).ToList();

                                    //已拣明细
                                    var pickDetails = new List<shipping_pick_detail>();

                                    //一维拣配
                                    foreach (var item in details)
                                    {
                                        //标题行
                                        bool isBomSKu = !            string.IsNullOrWhiteSpace(item.BOM_SKU);

                                        // The main-component BOM record for this line's BOM; null
                                        // for non-BOM lines or when no component is flagged main.
                                        var mainBomData = bomDetails.FirstOrDefault(a => (a.BOM_ID) == (item.BOM_SKU) && a.IS_MAIN_CONPONENT == "Y");

                                        //当前是拆出标题行
                                        var isMainLine = (mainBomData != null && mainBomData.COMPONENT_SKU_ID == item.SKU_ID);

                                        // First throws when no view row matches; this happens
                                        // outside the per-line transaction, so the outer catch
                                        // reports the rest of the batch as failed.
                                        var vShipping= vShippingDetailsList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.LINE_ID);
                                        //获取此行已拣配 库存--步骤1
                                        List<shipping_pick_detail> mainPickDetails = new List<shipping_pick_detail>();
                                        // For a BOM line, looks up the order's main-component line
                                        // and collects what has already been allocated to it in
                                        // this order's loop. The collection stays empty if that
                                        // line has not been processed yet or allocated nothing.
                                        if (isBomSKu && mainBomData != null)
                                        {
                                            var mainOrderDetail = details.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID
                                                                     && f.BOM_SKU == item.BOM_SKU && f.SKU_ID == mainBomData.COMPONENT_SKU_ID);

                                            if (mainOrderDetail != null)
                                                mainPickDetails = pickDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == mainOrderDetail.LINE_ID).ToList();
                                        }
                                        //如果指定了库存 --步骤2
                                        List<shipping_pick_detail> checkPickDetails = new List<shipping_pick_detail>();

                                        // The default target is a single entry holding the line's
                                        // specified LPN, case and location, with a quantity
                                        // derived by GetDecReduce from the order, allocated,
                                        // picked and shipped quantities.
                                        checkPickDetails.Add(new shipping_pick_detail
                                        {
                                            LPN_ID = item.LPN_ID,
                                            CASE_ID = item.CASE_ID,
                                            LOC = item.LOC,
                                            ALLOCATED_QTY = CommonMethod.GetDecReduce(item.ORDER_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.SHIPPED_QTY)
                                        });

                                        // With only the default entry, there is exactly one
                                        // allocation pass.
                                        var checkGroups = checkPickDetails.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });

                                        //如果已拣明细
                                        if (mainPickDetails.Any())
                                        {
                                            // When the main component already has allocations,
                                            // there is one pass per LPN/case/location it was
                                            // allocated from, so components follow the main
                                            // component's stock.
                                            checkGroups = mainPickDetails.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });
                                        }

                                        foreach (var checkPickDetail in checkGroups)
                                        {
                                            // A null sum is treated as zero.
                                            decimal totalWantAllocateLayQty = checkPickDetail.Sum(s => s.ALLOCATED_QTY) ?? 0;

                                            // BOM lines go through CheckMathCaseAllocate, which
                                            // can change the wanted quantity through the ref
                                            // parameter before allocation.
                                            if (isBomSKu && bomDetails.Any())
                                            {
                                                if (!isMainLine && mainPickDetails.Any())
                                                {
                                                    // Like First above, this throws outside the
                                                    // transaction if the component is missing from the
                                                    // BOM.
                                                    var bomDetail = bomDetails.First(a => (a.BOM_ID) == (item.BOM_SKU) && a.COMPONENT_SKU_ID == (item.SKU_ID));

                                                    //bom需要量计算与百分比计算--步骤3
                                                    totalWantAllocateLayQty = totalWantAllocateLayQty / mainBomData.BOM_QTY * bomDetail.BOM_QTY;
                                                }

                                                //贴标信息 --步骤4
                                                CheckMathCaseAllocate(item, vShipping, bomDetails, lpnBoms, shippingOrderDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList(), checkPickDetail.First(), vStockUps.Where(w =>
                                                w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID).ToList(), ref totalWantAllocateLayQty);
                                            }

                                            // Filled by ExecuteAllocateInfo and written by the
                                            // background task after the pass, whether it succeeded
                                            // or failed.
                                            Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();

                                            // Order-line key, used as LOG_ID on failure and for
                                            // the business log.
                                            string busID = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID.ToString();

                                            // Each pass has its own transaction, so a failure
                                            // rolls back only that pass and earlier passes stay
                                            // committed.
                                            using (var trans = context.DataContext.Database.BeginTransaction())
                                            {
                                                try
                                                {
                                                    List<shipping_pick_detail> allocates = null;
                                                    //执行拣配
                                                    outbound.ExecuteAllocateInfo(workContext, context, dicLogBusinessList, item, user.UserID, dbtype, out allocates, null, totalWantAllocateLayQty, vShipping);
                                                    // Only the main-component line's allocations are
                                                    // kept in pickDetails; later component lines of the
                                                    // same order read them at step 1.
                                                    if (isMainLine)
                                                    {
                                                        if (allocates != null && allocates.Any())
                                                        {
                                                            pickDetails.AddRange(allocates);
                                                            //处理lpn_bom成套状态
                                                            UpdateAllocateBomInfo(item, bomDetails, false, allocates, crudBase);
                                                        }
                                                    }
                                                    // The unit of work is committed before the database
                                                    // transaction.
                                                    context.Commit(true);
                                                    trans.Commit();
                                                    syncResults.Add(new SyncResult()
                                                    {
                                                        WH_ID = item.WH_ID,
                                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                                        DATA_LINE_ID = item.LINE_ID.ToString(),
                                                        IS_OK = "Y",
                                                        ERROR_MSG = ""
                                                    });
                                                    // Runs on a separate scope using the user and
                                                    // session captured before the batch loop.
                                                    ScopedTask.Run(taskUnity =>
                                                    {
                                                        //日志记录
                                                        this.UpdateBusinessLog(item, busID, user, userSessionId, wh);
                                                    });
                                                }
                                                catch (Exception ex)
                                                {
                                                    //回滚
                                                    try
                                                    {
                                                        // Reset clears the shared context so the failed
                                                        // pass's changes are not carried into the next pass;
                                                        // errors during rollback are only logged at debug
                                                        // level.
                                                        context.Reset();
                                                        trans.Rollback();
                                                    }
                                                    catch (Exception ex2)
                                                    {
                                                        LogEx.LogDebug(ex2.Message);
                                                    }
                                                    // The message combines order ID, line ID, a resource
                                                    // text and the exception message.
                                                    syncResults.Add(new SyncResult()
                                                    {
                                                        WH_ID = item.WH_ID,
                                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                                        DATA_LINE_ID = item.LINE_ID.ToString(),
                                                        IS_OK = "N",
                                                        LOG_ID = busID,
                                                        ERROR_MSG = $"{item.SHIPPING_ORDER_ID},{item.LINE_ID.ToString()}," + C.R("OutboundInfoService_000081") + ":" + ex.Message.ToString()
                                                    });
                                                    LogEx.LogError(ex);
                                                }
                                            }
                                            // Unlike UpdateBusinessLog, this task reads the user
                                            // and session from UserContext inside the task itself.
                                            MultiTaskFactory.RunTask(() =>
                                            {
                                                CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // A batch-level failure reports every ID of the batch, joined with commas,
                        // with empty warehouse and line. Passes already committed in the batch
                        // keep their own success entries.
                        syncResults.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = tempIds.Plain(null, ","),
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        LogEx.LogInfo($"分配错误：{tempIds.Plain(null, ",")}，{ex.Message}");
                        LogEx.LogError(ex);
                        continue;
                    }
                }
            }

            // Line-level and batch-level failures are returned as results; exceptions while
            // resolving services or initialising the manager at the start of a batch are not
            // caught here.
            return syncResults;
        }
    }
}
