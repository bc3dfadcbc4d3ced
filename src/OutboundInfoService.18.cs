/*
 * Allocates stock to open shipping order lines, one line at a time, and returns a success or
 * failure record for each unit of work it attempts. Order IDs are sorted and handled in batches of
 * 100. Each batch gets a fresh child container, services resolved from it, and the batch's order
 * data. Orders are then grouped by owner. Within each owner, SKU information is cached and every
 * order is run through the interception manager before any order is allocated. Each order then
 * goes through optional pre-processors, and each of its lines is allocated inside its own database
 * transaction. BOM parent lines are allocated first, and their pick results drive the child lines
 * that follow.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http.Headers;
using AutoMapper;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Core.Registration;
using Dapper;
using MySqlConnector;
using MySqlConnector.Protocol.Serialization;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.Core.Utils;
using Quantum.Framework.Security.Cryptography;
using Quantum.XXFramework.EventBus;
using SCM.Contract.ConvertValue.Contracts;
using SCM.Contract.Log;
using SCM.Contract.Log.Models;
using SCM.Contract.Message.Models.Dto;
using SCM.Contract.Message.Models.Enum;
using SCM.Contract.Message.Models.Message;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.Mobile.DTO.Response;
using SCM.Contract.Mobile.Service.Implement;
using SCM.Contract.TMS7.Model.DomainModels;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Enum_ContextName;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Interception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Event;
using SCM.WMS7.Service.Machine.MachineOperation.Order;
using SCM.WMS7.Service.Outbound.OrderPreProcessor;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WeChat.WorkOrder;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EsBase.Workflow;
using Quantum.FrameWorkCore.EventBus;
using Quantum.FrameWorkCore.EventBus.Interface;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.RabbitMQ;
using Quantum.FrameWorkCore.Redis;
using Quantum.FrameWorkCore.SnowflakeId;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility.Pagin;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.Models;
using SCM.Contract.Mobile.Request;
using SCM.Contract.Mobile.Response;
using SCM.Contract.WebApi.DTO.Request;
using SCM.Contract.WebApi.DTO.Response;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TVM_DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessLog;
using SCM.WMS7.Service.Common.DataCommon;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ValidData;
using SCM.WMS7.Service.DI;
using SCM.WMS7.Service.InventoryManage.Common;
using SCM.WMS7.Service.InventoryManage.Inventory;
using SCM.WMS7.Service.Mobile.Reponse;
using SCM.WMS7.Service.Mobile.Service.Implement;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tms.Request;
using SCM.WMS7.Service.Webapi;
using SCM.WMS7.Service.WMSBaseDataManage.Data;
using SCM.Contract.WMS7.Model.Models;
using SCM.Contract.Message;
using SCM.WMS7.Service.IService;
using SCM.Contract.Message.ModelOption;
using SCM.RoleManage.DTO;
using Exception = System.Exception;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Returns one SyncResult per attempt, and the attempts work at three levels. An order
        /// whose stock pre-processor throws gets an order-level failure. Each allocated pick group
        /// of a line gets a line-level success or failure. A batch that fails outside those
        /// handlers gets a single batch-level failure. skuSummaryOrderIds marks orders for
        /// SKU-summary allocation.
        /// </summary>
        private List<SyncResult> Allocate(List<string> shippingOrderIds, WHConfigQueryDTO wh,
            List<string> skuSummaryOrderIds = null)
        {
            // Collects results across every batch. Nothing thrown inside the loop escapes the
            // method, so callers learn of failures only through these entries.
            var result = new List<SyncResult>();

            // Sorting fixes the processing order. The batch size of 100 limits how many orders are
            // loaded and held in memory at once; 250 IDs give batches of 100, 100 and 50.
            BatchProcess<string> batchProcess = new BatchProcess<string>(shippingOrderIds.OrderBy(n => n).ToArray(), 100);

            // The user and session are read once on the calling thread. They are reused for every
            // line and are handed to the background business-log task.
            var user = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();

            var wh_database_type = wh.WH_DATABASE_TYPE;

            LogEx.LogInfo(C.R("自动分配:单线程开始执行"));

            // Each pass takes the next batch. A failure inside a batch is caught below, so later
            // batches still run.
            while (!batchProcess.IsProcessEnd)
            {
                var processData = batchProcess.GetProcessData();

                // A new child container per batch gives each batch its own work context, unit of
                // work and caches. The using declaration disposes it at the end of the iteration.
                using var childContainer = UnityTool.GetCreateChildContainer(wh);
                #region 解析服务

                // Every service below is resolved from this batch's context. That keeps the
                // repository, unit of work and transaction wrapper bound to the same data context.
                var workContext = childContainer.WorkContext as IWmsWorkContext;

                var skuSummaryByOrderProcessor = workContext.Resolve<AllocateSkuSummaryByOrderProcessor>();

                var uow = workContext.Resolve<WMSUnitOfWork>();
                var wrap = workContext.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                var cacheOwner = workContext.Resolve<CacheOwnerInfo>();

                // The data preparer is built on the same work context, so the rows it loads belong
                // to the unit of work used for allocation.
                var outboundDataPrepare = new OutboundDataPrepare(workContext);

                var outboundFunc = workContext.Resolve<OutboundFunction>();
                var repository = workContext.Resolve<CrudRepositoryBase>();
                var orderInterceptionManager = workContext.Resolve<IOrderInterceptionManager>();
                var orderInterceptionProvide = workContext.Resolve<IOutboundProcessDataProvide>();

                // These two objects are shared across calls. They are attached to this batch's
                // OutboundFunction before any allocation runs.
                outboundFunc.SetOrderGenerateDataProcess(orderGenerateData);
                outboundFunc.SetShippingDetailAllocateReUseInv(shippingDetailAllocateReUseInv);

                // The interception manager must be initialised for the outbound module and given
                // its data provider before Intercept is called for any order.
                orderInterceptionManager.Init(Module.Outbound);
                orderInterceptionManager.SetProvide(orderInterceptionProvide);

                #endregion

                // Any exception not handled by the order-level or line-level handlers lands in the
                // batch-level catch at the end. That abandons the rest of this batch, but lines
                // already committed stay committed.
                try
                {
                    #region 查询数据

                    var shippingOrders = new List<shipping_order>();
                    var shippingOrderDetails = new List<shipping_order_detail>();
                    var shippingPickDetails = new List<shipping_pick_detail>();
                    var shippingProcesses = new List<shipping_process>();
                    var shippingProcessLists = new List<shipping_process_list>();
                    var shippingTradePartners = new List<shipping_trade_partner>();
                    var shippingTransports = new List<shipping_transport>();
                    var shippingUdfs = new List<shipping_udf>();

                    // The empty lists are filled in place by Init for the IDs in this batch, and
                    // everything below reads from them. Arguments passed as null are not
                    // requested.
                    outboundDataPrepare.Init(processData,
                        shippingOrders,
                        shippingProcesses,
                        shippingProcessLists,
                        shippingTradePartners,
                        shippingTransports,
                        shippingUdfs,
                        picks: null,
                        detailWithLineIds: null,
                        stockupDetails: null,
                        equipmentDetails: null,
                        lotAttrs: null,
                        details: shippingOrderDetails);

                    // Orders named in skuSummaryOrderIds are flagged in memory before anything
                    // reads the flag. The check against IsValid below may rely on this flag.
                    if (skuSummaryOrderIds != null && skuSummaryOrderIds.Any())
                    {
                        foreach (var b in shippingOrders)
                        {
                            if (skuSummaryOrderIds.Contains(b.SHIPPING_ORDER_ID))
                            {
                                b.IS_SKU_SUMMARY_ALLOCATE = "Y";
                            }
                        }
                    }

                    #endregion
                    LogEx.LogInfo(C.R("自动分配:单线程-初始化数据"));

                    // Only lines with quantity still to allocate are kept, and closed lines are
                    // dropped. For example, ordered 10, allocated 4, picked 3 and shipped 2 leaves
                    // 1, so the line is kept. If shipped were 3 instead, it leaves 0 and the line
                    // is skipped.
                    var orderDetails = shippingOrderDetails
                        .Where(q => (q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY) >
                                    0 && q.ORDER_STATUS_SC !=
                                    CommonStatus.Closed)
                        .ToArray();

                    var bomDetails = new List<bom_detail>();
                    var list = new List<v_shipping_detail_list>();
                    var lpnBomDetails = new List<lpn_bom>();

                    // Each distinct BOM referenced by the open lines is loaded once. This includes
                    // its component rows and its LPN BOM records that are not in the Uniform
                    // complete-set status.
                    var bomIds = orderDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU))
                        .Select(s => s.BOM_SKU)
                        .Distinct().ToList();
                    bomDetails = repository.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
                    lpnBomDetails = repository.GetByQuery<lpn_bom>(q => bomIds.Contains(q.BOM_ID) &&
                                                                        q.COMPLETE_SET_STATUS !=
                                                                        CompleteSetStatus.Uniform);

                    // The query filters order IDs and line IDs separately, so it can return rows
                    // for pairs that are not open lines. Exact order-and-line pairs are matched
                    // later with First. First throws if an open line has no view row, which fails
                    // the whole batch.
                    var ids = orderDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var lineIds = orderDetails.Select(s => s.LINE_ID).Distinct().ToList();
                    list = repository.GetByQueryAsync<v_shipping_detail_list>(q =>
                        ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;
                    // Stock-up rows for the batch's orders are loaded once and filtered per line
                    // when checking BOM set allocation.
                    var stockUpDetails = repository
                        .GetByQueryAsync<shipping_stockup_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID)).Result;

                    // This maps each order to its open lines. An order with no open lines has no
                    // key and is skipped by every loop below.
                    var groupedOrderDetail = orderDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToArray());

                    // Orders are grouped by the SKU owner when one is set, and by the order owner
                    // otherwise. SKU caching is done per owner.
                    var orderGroupedByOwner = shippingOrders.GroupBy(n => n.SKU_OWNER_ID ?? n.OWNER_ID); 
                    // This holds the orders that qualify for SKU-summary allocation. For these
                    // orders, only the lines returned by GetCanAllocateDetails are allocated.
                    var skuSummaryOrders = shippingOrders.Where(n =>
                        skuSummaryByOrderProcessor.IsValid(n)).Select(n => n.SHIPPING_ORDER_ID).ToArray();
                    
                    LogEx.LogInfo(C.R("自动分配:单线程-循环订单"));

                    foreach (var orderByOwnerGroup in orderGroupedByOwner)
                    {
                        var ownerId = orderByOwnerGroup.Key;
                        var orders = orderByOwnerGroup.ToArray();
                            
                        // SKUs of all open lines for this owner are gathered so that their
                        // outbound information can be cached in one call before allocation.
                        List<string> skus = new List<string>(shippingOrderDetails.Count);
                        foreach (var order in orders)
                        {
                            if (groupedOrderDetail.ContainsKey(order.SHIPPING_ORDER_ID))
                            { 
                                skus.AddRange(groupedOrderDetail[order.SHIPPING_ORDER_ID].Select(n => n.SKU_ID).Distinct());
                            }
                        }

                        cacheOwner.CacheOutboundSkuInfos(ownerId, skus.Distinct().ToArray());

                        // Interception runs for every order of the owner before the allocation
                        // loop starts. The provider is given each order's open lines just before
                        // that order is intercepted.
                        foreach (var order in orders)
                        {
                            if (groupedOrderDetail.ContainsKey(order.SHIPPING_ORDER_ID))
                            {
                                orderInterceptionProvide.SetProcessData(groupedOrderDetail[order.SHIPPING_ORDER_ID].ToList());
                                orderInterceptionManager.Intercept(order.SHIPPING_ORDER_ID);
                            }
                        }
                        
                        foreach (var order in orders)
                        {
                            //循环方案下的出库单+明细
                            if (groupedOrderDetail.ContainsKey(order.SHIPPING_ORDER_ID))
                            {
                                // The pre-processors are optional and shared. Each one is pointed
                                // at this batch's context and re-initialised for the current order
                                // before it runs.
                                if (this.orderPreProcess != null)
                                {
                                    //设置当前订单预套规则处理器的标准工作上下文
                                    orderPreProcess.SetIWmsWorkContext(workContext);
                                    //调拨规则初始化数据
                                    orderPreProcess.Init(order.SHIPPING_ORDER_ID);
                                    //执行调拨规则
                                    orderPreProcess.Process();
                                }

                                // The inventory reuse helper, when present, is re-initialised for
                                // each order before the wave template rule is set.
                                shippingDetailAllocateReUseInv?.Init(order.SHIPPING_ORDER_ID);

                                //设置跟方案绑定的预套规则
                                SetWaveTemplateRule(workContext, order.SHIPPING_ORDER_ID);

                                // Copying the grouped array into a list lets it be reassigned
                                // after regrouping without touching the dictionary.
                                var orderDetailList = groupedOrderDetail[order.SHIPPING_ORDER_ID].ToList();

                                //优先分配规则预处理器
                                if (this.orderAllocateInvPreProcess != null)
                                {
                                    //设置当前分配库存预处理器的标准工作上下文
                                    orderAllocateInvPreProcess.SetIWmsWorkContext(workContext);
                                    //分配库存规则初始化数据
                                    orderAllocateInvPreProcess.Init(order.SHIPPING_ORDER_ID);
                                    //执行分配库存规则
                                    foreach (var orderDetail in orderDetailList)
                                    {
                                        // Each line's candidate inventory is registered with the
                                        // allocate-inventory pre-processor before Process runs.
                                        // This uses the line's matching detail row.
                                        var detail = list.First(f =>
                                            f.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID &&
                                            f.LINE_ID == orderDetail.LINE_ID);
                                        this.orderAllocateInvPreProcess.AddInvs(orderDetail, 
                                            outboundFunc.GetAllocateInvs(workContext, orderDetail, detail, null));
                                    }

                                    // A failure in the pre-processor is recorded against the whole
                                    // order with no line ID. Continue skips this order's lines and
                                    // moves to the next order.
                                    try
                                    {
                                        orderAllocateInvPreProcess.Process();	
                                    }
                                    catch (Exception e)
                                    {
                                        result.Add(new SyncResult()
                                        {
                                            WH_ID = order.WH_ID,
                                            DATA_ID = order.SHIPPING_ORDER_ID,
                                            IS_OK = "N",
                                            ERROR_MSG = e.Message
                                        });
                                        continue;
                                    }
                                }

                                // Lines are regrouped by BOM_SKU when any line belongs to a BOM,
                                // and by SKU_ID otherwise. The groups are then flattened back into
                                // one list, which sets the order in which lines are allocated.
                                orderDetailList = this
                                    .GroupDetails(orderDetailList,
                                        orderDetailList.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU))
                                            ? "BOM_SKU"
                                            : "SKU_ID")
                                    .SelectMany(s => s.ToList()).ToList();

                                // This stays null for ordinary orders, so every line is allocated.
                                // For SKU-summary orders it maps each allocatable line to its
                                // related lines, and lines outside the map are skipped.
                                Dictionary<shipping_order_detail, List<shipping_order_detail>>
                                    canAllocateOrderDetailMaps = null;
                                if (skuSummaryOrders.Contains(order.SHIPPING_ORDER_ID))
                                {
                                    // 非波次，商品汇总单分配，直接先分配发货库存
                                    canAllocateOrderDetailMaps =
                                        skuSummaryByOrderProcessor.GetCanAllocateDetails(repository, orderDetailList, null);
                                }

                                LogEx.LogInfo(C.R("自动分配:单线程-循环订单" + order.SHIPPING_ORDER_ID + "明细"));

                                var orderPickDetailsResult = new List<shipping_pick_detail>();
                                foreach (var item in orderDetailList)
                                {
                                    if (canAllocateOrderDetailMaps != null && !canAllocateOrderDetailMaps.ContainsKey(item))
                                    {
                                        continue;
                                    }

                                    bom_detail mainBomData = null;
                                    bool isParent = false;
                                    // For a BOM line, the BOM's main component row is looked up.
                                    // The line counts as the parent only when its SKU is that main
                                    // component.
                                    if (!string.IsNullOrWhiteSpace(item.BOM_SKU))
                                    {
                                        mainBomData = bomDetails.FirstOrDefault(a =>
                                            a.BOM_ID == item.BOM_SKU && a.IS_MAIN_CONPONENT == "Y");
                                        isParent = mainBomData != null && mainBomData.COMPONENT_SKU_ID == item.SKU_ID;
                                    }

                                    var detail = list.First(f =>
                                        f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID &&
                                        f.LINE_ID == item.LINE_ID);

                                    var orderPickDetails = new List<shipping_pick_detail>();
                                    // For a BOM line, this finds the order's main-component line
                                    // and collects the pick details already allocated to it in
                                    // this order. A child can reuse these only if the parent line
                                    // was handled earlier in the loop.
                                    if (!string.IsNullOrWhiteSpace(item.BOM_SKU) && mainBomData != null)
                                    {
                                        var mainOrderDetail = shippingOrderDetails.First(f =>
                                            f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.BOM_SKU == item.BOM_SKU &&
                                            f.SKU_ID == mainBomData.COMPONENT_SKU_ID);
                                        orderPickDetails = orderPickDetailsResult.Where(w =>
                                            w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID &&
                                            w.ORDER_LINE_ID == mainOrderDetail.LINE_ID).ToList();
                                    }

                                    // This fallback is a single pick group at the line's own LPN,
                                    // case and location, carrying the line's remaining quantity
                                    // from GetDecReduce.
                                    List<shipping_pick_detail> pickDetails = new List<shipping_pick_detail>();
                                    pickDetails.Add(new shipping_pick_detail()
                                    {
                                        LPN_ID = item.LPN_ID,
                                        CASE_ID = item.CASE_ID,
                                        LOC = item.LOC,
                                        ALLOCATED_QTY = CommonMethod.GetDecReduce(item.ORDER_QTY, item.ALLOCATED_QTY,
                                            item.PICKED_QTY, item.SHIPPED_QTY)
                                    });

                                    var pickDetailsGroup = pickDetails.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });

                                    // When the parent has pick details, the child follows the
                                    // parent's LPN, case and location groups instead of its own.
                                    // It is allocated once per group.
                                    if (orderPickDetails.Any())
                                    {
                                        pickDetailsGroup = orderPickDetails.GroupBy(g => new
                                            { g.LPN_ID, g.CASE_ID, g.LOC });
                                    }

                                    foreach (var group in pickDetailsGroup)
                                    {
                                        // A null sum counts as zero. Each group's total becomes
                                        // the quantity requested for this pass.
                                        var num = group.Sum(s => s.ALLOCATED_QTY) ?? 0;

                                        if (!string.IsNullOrWhiteSpace(item.BOM_SKU) && bomDetails.Any())
                                        {
                                            if (!isParent && orderPickDetails.Any())
                                            {
                                                //此节点为子节点
                                                //获取预配数量
                                                var comBomData = bomDetails.First(a =>
                                                    a.BOM_ID == item.BOM_SKU && a.COMPONENT_SKU_ID == item.SKU_ID);
                                                // A child's quantity is scaled from the parent's
                                                // allocated quantity by the ratio of the BOM
                                                // quantities. For example, 6 parent units with a
                                                // main BOM_QTY of 2 and a child BOM_QTY of 3 gives 6
                                                // / 2 * 3 = 9 child units. Scaling applies only when
                                                // the parent's pick details are reused, since the
                                                // fallback already carries the child's own quantity.
                                                num = num / mainBomData.BOM_QTY * comBomData.BOM_QTY;
                                            }

                                            // For BOM lines, CheckMathCaseAllocate receives the
                                            // quantity by ref and may change it before allocation.
                                            // It also receives this order's lines, the group's
                                            // first pick detail and the line's stock-up rows.
                                            CheckMathCaseAllocate(item, detail, bomDetails, lpnBomDetails,
                                                shippingOrderDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList(),
                                                group.First(),
                                                stockUpDetails.Where(w =>
                                                        w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID &&
                                                        w.ORDER_LINE_ID == item.LINE_ID).ToList(),
                                                ref num);
                                        }

                                        // 设置当前汇总单的数据上下文
                                        skuSummaryByOrderProcessor.Init(repository,
                                            canAllocateOrderDetailMaps != null && canAllocateOrderDetailMaps.ContainsKey(item)
                                                ? canAllocateOrderDetailMaps[item]
                                                : new List<shipping_order_detail>(), null);

                                        // Business log entries collected during this group's
                                        // allocation are written by a background task after the
                                        // try/catch, whether the allocation succeeded or failed.
                                        Dictionary<string, List<string>> dicLogBusinessList =
                                            new Dictionary<string, List<string>>();
                                        // The order ID and line ID pair is used in log messages
                                        // and as LOG_ID on a failed result.
                                        var busID = $"{item.SHIPPING_ORDER_ID}-{item.LINE_ID}";
                                        //开启事务，每个组里面的按照1行处理，每行事务控制
                                        using var transaction = uow.DataContext.Database.BeginTransaction();
                                        try
                                        {
                                            #region 1行的分配过程

                                            // Commits through the wrapper are blocked while
                                            // ExecuteAllocateInfo runs. After recalculation,
                                            // pending changes go only to the unit of work. They
                                            // reach the database through uow.Commit and the
                                            // transaction commit, in that order.
                                            wrap.ProhibitCommit(); //禁止提交
                                            // Wave mode, the assigned allocation rule and the
                                            // rotation rule are reapplied for every group before
                                            // allocation.
                                            outboundFunc.SetIsWaveOperator(isWave);
                                            outboundFunc.AssignAllocateRuleId = AssignAllocateRuleId;
                                            outboundFunc.SetRotationRuleId(rotationRuleId);

                                            LogEx.LogInfo(C.R("自动分配:单线程-订单" + busID + "开始分配"));

                                            List<shipping_pick_detail> pickDetailsList = null;
                                            // Allocates num units for this line against its detail
                                            // row and returns the pick details it created.
                                            outboundFunc.ExecuteAllocateInfo(workContext, uow, dicLogBusinessList, item,
                                                user.UserID, wh_database_type,
                                                out pickDetailsList, wrap, num, detail);

                                            LogEx.LogInfo(C.R("自动分配:单线程-订单" + busID + "分配完成"));

                                            // Allocated amounts for the SKU-summary context are
                                            // recalculated before the pending changes are handed
                                            // to the unit of work.
                                            skuSummaryByOrderProcessor.ReCalcAllocateData(workContext, wrap, item);

                                            wrap.ResetCommit(); //重置提交状态
                                            wrap.OnlyCommitToUnitOfWork(); //仅仅提交到uow缓存中，不用提交到数据库

                                            //该明细分配成功后，需要将分配结果缓存在此处，供后续的拣货预分配使用
                                            if (isParent && pickDetailsList != null && pickDetailsList.Any())
                                            {
                                                orderPickDetailsResult.AddRange(pickDetailsList);
                                                UpdateAllocateBomInfo(item, bomDetails, false, pickDetailsList, repository);
                                            }

                                            // A success result is added only after both commits
                                            // succeed. A line allocated in several pick groups
                                            // gets one result per group.
                                            uow.Commit();
                                            transaction.Commit();
                                            
                                            result.Add(new SyncResult()
                                            {
                                                WH_ID = item.WH_ID,
                                                DATA_ID = item.SHIPPING_ORDER_ID,
                                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                                IS_OK = "Y",
                                                ERROR_MSG = ""
                                            });
                                            LogEx.LogInfo(C.R("自动分配:单线程-订单" + busID + "分配消息发送"));
                                            // The message and the business log are produced after
                                            // the commit; a failure in sending the message is only
                                            // logged, so the line keeps its single result.
                                            try
                                            {
                                                SendOrderDetailAllocatedMessage(workContext, item.WH_ID,
                                                    item.SHIPPING_ORDER_ID,
                                                    item.LINE_ID.ToString());
                                            }
                                            catch (Exception postEx)
                                            {
                                                LogEx.LogError(postEx);
                                            }
                                            LogEx.LogInfo(C.R("自动分配:单线程-订单" + busID + "分配日志写入"));
                                            
                                            // The business log update runs as a separate scoped
                                            // task with the user and session captured at the
                                            // start. Its outcome does not affect the result list.
                                            ScopedTask.Run(taskUnity =>
                                            {
                                                UpdateBusinessLog(item,busID,user,userSessionId,wh);
                                            });
                                        }
                                        catch (Exception e) //行级处理错误
                                        {
                                            // On failure, the summary processor's pre-allocation
                                            // quantity for the line is restored, then the wrapper,
                                            // the unit of work and the transaction are rolled
                                            // back. A failure during this rollback is only written
                                            // to the debug log, so the failure result is still
                                            // recorded.
                                            skuSummaryByOrderProcessor.ResetBeforeAllocateQty(item);
                                            try
                                            {
                                                wrap.Reset();
                                                uow.Reset();
                                                transaction.Rollback();
                                            }
                                            catch (Exception ex)
                                            {
                                                LogEx.LogDebug(ex.Message);
                                            }

                                            LogEx.LogInfo(C.R("自动分配:单线程-订单" + busID + "分配失败【" + e.Message + "|" +
                                                              (e.InnerException == null
                                                                  ? ""
                                                                  : e.InnerException.ToString()) + "】"));
                                          
                                            // A failure is recorded for this line and group with
                                            // the order ID, line ID and exception message.
                                            // Processing then continues with the next group or
                                            // line.
                                            result.Add(new SyncResult()
                                            {
                                                WH_ID = item.WH_ID,
                                                DATA_ID = item.SHIPPING_ORDER_ID,
                                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                                IS_OK = "N",
                                                LOG_ID = busID,
                                                ERROR_MSG = string.Format("{0},{1}," +
                                                                          C.R("OutboundInfoService_000081") + ":{2}",
                                                    item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(),
                                                    e.Message.ToString())
                                            });
                                            LogEx.LogError(e);
                                        }

                                        #endregion

                                        // The entries collected for this group are written in a
                                        // background task. The user and session are read from the
                                        // context inside that task.
                                        MultiTaskFactory.RunTask(() =>
                                            CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(),
                                                UserContext.GetUserSessionID()));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The batch-level failure has an empty warehouse and line ID and carries the
                    // batch's order IDs through Plain(). Earlier results from this batch stay in
                    // the list.
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = processData.Plain(),
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                    
                    LogEx.LogInfo($"分配错误：{processData.Plain()}，{e.Message}");
                    LogEx.LogError(e);
                }
            }
            
            // The list mixes order-level, line-level and batch-level entries in the order they
            // occurred. An order whose lines were all skipped has no entry.
            return result;
        }
    }
}
