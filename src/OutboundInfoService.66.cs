/*
 * Reserves ("stocks up") warehouse inventory for a batch of shipping-order lines and returns one
 * or more SyncResult records per line instead of throwing for most per-line errors. It first loads
 * the BOM definitions, the BOM-bound LPN records and the order-line view in one short-lived
 * container. It then works line by line. For BOM components it scales the quantity by the BOM
 * ratio. It asks the substitute-SKU service how the remaining quantity splits across SKUs and lets
 * OutboundFunction generate stock-up rows. Inside a ReadCommitted transaction it updates the order
 * lines and batch-inserts the rows. A per-call dictionary keyed by SKU caches open stock-up rows,
 * so later lines see what earlier ones reserved; a fire-and-forget task may then send per-SKU
 * bills and move orders to the warehouse-control system.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.NewId;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Workflow.Engine;
using SCM.Contract.Configration.IService;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebWork;
using SCM.ExtensionMethod;
using SCM.RoleManage.DTO;
using SCM.WCS9.Contract.IService;
using SCM.WCS9.DTO.Request.MoveInventory;
using SCM.WCS9.DTO.Request.OutBound;
using SCM.WMS7.DA;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Request.IStoreService.Model.Request;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Views;
using SCM.WMS7.Service.Amazon;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.EventHandle;
using SCM.WMS7.Service.Common.Processor.EventHandle.Event;
using SCM.WMS7.Service.Common.Processor.EventHandle.EventData;
using SCM.WMS7.Service.Common.Request;
using SCM.WMS7.Service.Common.Request.Model;
using SCM.WMS7.Service.Common.Static;
using SCM.WMS7.Service.IService.Data;
using SCM.WMS7.Service.IService.Out;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.ImportDTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryRes;
using SCM.WMS7.Service.Common.Dictionary;
using SCM.WMS7.Service.IService.Close;
using SCM.WMS7.Service.IService.Common;
using SCM.Contract.Message.IService;
using SCM.WMS7.DTO.ExportDTO;
using SCM.WMS7.Service.Common.DataHelp;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.IService.Complex;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.Expression.Expression;
using SCM.WCS9.Contract.Contract;
using SCM.WMS7.Service.IService.WaveBusinessRule;
using WmsAutoMapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.ExtensionMethod.Helper;
using Z.EntityFramework.Plus;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Model;
using SCM.Contract.Configration.Model;
using SCM.WMS7.Service.Common.Dapper;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 出库单备货
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        public List<SyncResult> SaveStockupInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid,WHConfigQueryDTO wh = null)
        {
            // Collects every outcome entry. A single line can add several, for example one per
            // failing substitute SKU plus a final one, so callers must not assume one entry per
            // line.
            var reuslt = new List<SyncResult>();
            // Registers the caller as the logical login user before any container or repository is
            // created; later audit fields such as ADD_WHO read the user through
            // CommonMethod.GetLogUserName.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The cast uses as, so any other input type gives null, and the first LINQ call below
            // throws ArgumentNullException before anything is written.
            var shippingOrderDetailList = obj as List<shipping_order_detail>;
            // Maps a SKU id to its open stock-up rows. Each SKU is queried once per call, and the
            // rows of each committed line are appended, so substitute allocation for later lines
            // in the batch sees reservations made earlier in the same call.
            var stockupDetailHash = new Dictionary<string, List<shipping_stockup_detail>>();        //库存备货信息缓存
            // BOM definition rows for every BOM referenced in the batch; the main component is
            // taken as the first row found for a BOM id.
            var bomDetailList = new List<bom_detail>();                                             //Bom组装件明细
            var shippingDetailList = new List<v_shipping_detail_list>();                            //出库明细视图
            // Passed to CheckMathCaseStockup so component stock-up can be matched against LPN
            // inventory bound to the same BOM.
            var lpnBomList = new List<lpn_bom>();    //出库相关LPN库存的BOM
            // wh is passed by ref, so the helper may replace it, and the same variable then feeds
            // every later container. This container serves only the bulk reads and is disposed
            // before per-line work starts.
            using (var child = UnityTool.GetCreateChildContainer(ref wh))
            {
                var repos = child.Resolve<CrudRepositoryBase>();
                // Only lines with a non-blank BOM_SKU contribute ids. With none, both BOM queries
                // match nothing and every line takes the plain, non-BOM path.
                var bomIds = shippingOrderDetailList.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                // .Result blocks synchronously on the async query, so the method stays fully
                // synchronous.
                bomDetailList = repos.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
                // Rows whose COMPLETE_SET_STATUS equals CompleteSetStatus.Uniform are excluded
                // here.
                lpnBomList = repos.GetByQuery<lpn_bom>(q => bomIds.Contains(q.BOM_ID) && q.COMPLETE_SET_STATUS != CompleteSetStatus.Uniform);
                var ids = shippingOrderDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineIds = shippingOrderDetailList.Select(s => s.LINE_ID).Distinct().ToList();
                shippingDetailList = repos.GetByQueryAsync<v_shipping_detail_list>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;
            }
            // Holds the stock-up rows inserted for main BOM components during this call; sibling
            // components of the same BOM read them to follow the main component's LPN, case and
            // location.
            var allStockupList = new List<shipping_stockup_detail>();       //当前所有备货明细
            foreach (var item in shippingOrderDetailList)
            {
                var isBom = !string.IsNullOrWhiteSpace(item.BOM_SKU);
                var mainBomData = bomDetailList.FirstOrDefault(w => w.BOM_ID == item.BOM_SKU);
                // A line counts as the main component only when its SKU equals the component SKU
                // of the first BOM row for its BOM_SKU; every other line of that BOM is scaled by
                // ratio.
                var isMainComponent = mainBomData != null && mainBomData.COMPONENT_SKU_ID == item.SKU_ID;
                // First throws InvalidOperationException when the view has no row for this order
                // and line. This is outside any try, so it aborts the whole call and discards the
                // results gathered so far.
                var shippingDetailInfo = shippingDetailList.First(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.LINE_ID == item.LINE_ID);
                var groupList = new List<shipping_stockup_detail>();
                //获取已备货的信息
                if (isBom && mainBomData != null)
                {
                    // Finds the batch line on the same order whose LINE_ID matches the BOM's main
                    // row; it throws if that line is not in the batch. The group list is only
                    // non-empty when that main line was committed earlier in this call.
                    var shippingOrder = shippingOrderDetailList.First(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.LINE_ID == mainBomData.LINE_ID);
                    groupList = allStockupList.Where(p => p.OWNER_ID == shippingOrder.OWNER_ID
                                                          && p.SKU_ID == shippingOrder.SKU_ID
                                                          && p.LINE_ID == shippingOrder.LINE_ID).ToList();
                }

                // Default grouping is a single group for the line's own LPN, case and location,
                // with the outstanding quantity computed by GetDecReduce from ORDER_QTY and
                // STOCKUP_QTY.
                var allStockupListReturn = new List<shipping_stockup_detail>();
                allStockupListReturn.Add(new shipping_stockup_detail
                {
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    LOC = item.LOC,
                    STOCKUP_QTY = CommonMethod.GetDecReduce(item.ORDER_QTY, item.STOCKUP_QTY)
                });

                var groupListByGroup = allStockupListReturn.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });
                // When the main component already has rows from this call, one group per
                // main-component LPN/case/location replaces the default, so a component is stocked
                // once per place the main component was stocked.
                if (groupList.Any())
                {
                    groupListByGroup = groupList.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });
                }
                foreach (var group in groupListByGroup)
                {
                    decimal stockupQty = group.Sum(s => s.STOCKUP_QTY) ?? 0;
                    //备货要按照BOM定义比例进行备货
                    if (isBom && mainBomData != null)
                    {
                        if (!isMainComponent)
                        {
                            // First throws when the component SKU is missing from this BOM's
                            // definition. That happens outside the try below and ends the whole
                            // call.
                            var componentSkuRule = bomDetailList.First(f => f.BOM_ID == item.BOM_SKU && f.COMPONENT_SKU_ID == item.SKU_ID);
                            // Scales by BOM ratio. With main BOM_QTY 2, component BOM_QTY 3 and a
                            // group quantity of 4, stockupQty becomes 4 / 2 * 3 = 6.
                            stockupQty = (stockupQty / mainBomData.BOM_QTY) * componentSkuRule.BOM_QTY;
                        }

                        //如果子组件库存存在标识批次的情况下需要用批次匹配组件，否则用组件的SKU
                        try
                        {
                            // stockupQty is passed by ref, so the check can change the quantity
                            // used for generation. A thrown error records a failure for this group
                            // only.
                            CheckMathCaseStockup(item, shippingDetailInfo, bomDetailList, lpnBomList,shippingOrderDetailList,group.First(), ref stockupQty);
                        }
                        catch (Exception ex)
                        {
                            reuslt.Add(new SyncResult
                            {
                                WH_ID = item.WH_ID,
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG =
                                    string.Format("{0},{1}," + C.R("OutboundInfoService_000081") + ":{2}",
                                        item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(), ex.Message.ToString()),
                                
                            });
                            // Skips only this group; the line's other groups and the rest of the
                            // batch still run.
                            continue;
                        }
                    }

                    // Per-group business log keyed by logid. GenerateStockupInfo receives it and
                    // later steps append status messages to it.
                    var dicLogBusinessList = new Dictionary<string, List<string>>();

                    // Each group gets a fresh container, unit of work and repository, so a reset
                    // after one group's failure does not discard another group's committed work.
                    using (var cchild = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var wwc = cchild.WorkContext as IWmsWorkContext;
                        var cundo = wwc.Resolve<WMSUnitOfWork>();
                        var crepos = wwc.Resolve<WMSCrudRepository>();
                        var outboundFunction = wwc.Resolve<OutboundFunction>();

                        // The SKU rule is read per group and its STOCKUP_RULE_ID is dereferenced
                        // in the single-line branch below.
                        var rule = crepos.GetByID<sku_rule>(item.OWNER_ID, item.SKU_ID);


                        var stockedQty = item.STOCKUP_QTY ?? 0;
                        // If any of ALLOCATED_QTY, PICKED_QTY or SHIPPED_QTY is null, the lifted
                        // addition yields null and processedQty is treated as 0 below.
                        var processedQty = (item.ALLOCATED_QTY + item.PICKED_QTY) +
                                            (item.SHIPPED_QTY);
                        // Quantity still to reserve. For example, order 10 with allocated 2,
                        // picked 1 and shipped 0 gives processed 3; with 5 already stocked, the
                        // max is 5, so remainQty is 5. Because item.STOCKUP_QTY grows after each
                        // commit, later groups of the same line see less remaining.
                        var remainQty = (item.ORDER_QTY ?? 0) - Math.Max(processedQty ?? 0, stockedQty);

                        // Fresh per group: one InvKey-to-quantity dictionary per SKU, handed to
                        // GenerateStockupInfo as tmpResult.
                        var result = new Dictionary<string, Dictionary<InvKey, decimal>>();
                        var shippingOrderInfo = crepos.GetByID<shipping_order>(item.SHIPPING_ORDER_ID);

                        // logid, made of order id and line id, identifies this line in error
                        // entries and becomes TRANSACTION_ID on the updated order line.
                        var logid = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID.ToString();
                        dicLogBusinessList.Add(logid, new List<string>());


                        // Splits remainQty across the line's SKU and any substitutes, using lot
                        // attributes mapped from the view row; the allocations are tried in the
                        // returned order.
                        var allocationInfoList = wwc.Resolve<ISkuReplaceService>().CalcAllSkuReplaceRatioQty(
                            shippingOrderInfo, item, remainQty,
                            WmsAutoMapper.Mapper.Map<v_shipping_detail_list, LotAttributeDTO>(shippingDetailInfo));
                        // Gathers generated rows across all substitute SKUs of this group; it is
                        // inserted only if the whole-order and rule checks pass.
                        var stockupDetails = new List<shipping_stockup_detail>();
                        foreach (var allocationInfo in allocationInfoList)
                        {
                            // If this query throws, the key is never added, and this substitute
                            // SKU is skipped.
                            if (!stockupDetailHash.ContainsKey(allocationInfo.SkuId))
                            {
                                try
                                {
                                    // Loads the SKU's rows for this owner with STOCKUP_STATUS_SC
                                    // 10 or 20 and STOCKUP_QTY above PICKED_QTY; the result is
                                    // cached for the rest of the call.
                                    var allStockupDetails = crepos.GetByQuery<shipping_stockup_detail>(q =>
                                        q.OWNER_ID == item.OWNER_ID && q.SKU_ID == allocationInfo.SkuId &&
                                        new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) &&
                                        q.STOCKUP_QTY - q.PICKED_QTY > 0);
                                    stockupDetailHash.Add(allocationInfo.SkuId, allStockupDetails);
                                }
                                catch (Exception exs)
                                {
                                    LogEx.LogInfo("其他备货信息查询错误");
                                    LogEx.LogError(exs);
                                    continue;
                                }
                            }

                            var stockupDetailCache = stockupDetailHash[allocationInfo.SkuId];
                            try
                            {
                                // Runs inside the try, so a warning-status error records a failure
                                // entry and moves on to the next substitute SKU rather than ending
                                // the group.
                                CheckWarningStatus(item);

                                if (!result.ContainsKey(allocationInfo.SkuId))
                                    result.Add(allocationInfo.SkuId, new Dictionary<InvKey, decimal>());
                                var tmpResult = result[allocationInfo.SkuId];
                                // Runs before the allocate and rotation rule values are handed to
                                // outboundFunction, so the values those members hold after it for
                                // this order are the ones used.
                                SetWaveTemplateRule(wwc,item.SHIPPING_ORDER_ID);
                                outboundFunction.AssignAllocateRuleId = AssignAllocateRuleId;
                                outboundFunction.SetRotationRuleId(rotationRuleId);
                                var detailList = outboundFunction.GenerateStockupInfo(wwc,
                                    cundo,
                                    dicLogBusinessList,
                                    logid,
                                    item,
                                    loginUser.UserID,
                                    tmpResult,
                                    stockupDetailCache,
                                    isWholeOrder,
                                    stockupQty,
                                    shippingDetailInfo,
                                    remainQty,
                                    allocationInfo,
                                    true);
                                stockupDetails.AddRange(detailList);
                                // Reduces remainQty by what this SKU produced and stops trying
                                // substitutes once it is covered. With 6 remaining, a first SKU
                                // yielding 4 leaves 2 for the next allocation.
                                remainQty = remainQty - detailList.Sum(n => n.GetDetailStockupQty());
                                if (remainQty <= 0) break;
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogError(ex);
                                reuslt.Add(new SyncResult
                                {
                                    WH_ID = item.WH_ID,
                                    DATA_ID = item.SHIPPING_ORDER_ID,
                                    DATA_LINE_ID = item.LINE_ID.ToString(),
                                    IS_OK = "N",
                                    LOG_ID = logid,
                                    ERROR_MSG = string.Format(
                                        "{0},{1}," + C.R("OutboundInfoService_000081") + ":{2}",
                                        item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(), ex.Message.ToString()),
                                   
                                });
                            }
                        }

                        // Nothing could be reserved for any SKU: the failure is recorded and
                        // nothing is written for this group.
                        if (stockupDetails.Count == 0)
                        {
                            var msg = C.R("Outbound_000203");

                            dicLogBusinessList[logid].Add(msg);
                            reuslt.Add(new SyncResult
                            {
                                WH_ID = item.WH_ID,
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                IS_OK = "N",
                                LOG_ID = logid,
                                ERROR_MSG = string.Format(
                                    "{0},{1}," + C.R("OutboundInfoService_000081") +
                                    ":{2}",
                                    item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(),
                                    msg),
                               
                            });
                            continue;
                        } 
                        else
                        {

                            // With whole-order stocking, any shortfall rejects the group. The
                            // generated rows are dropped without being inserted, and this entry's
                            // message names the order and SKU.
                            if (isWholeOrder && remainQty > 0)
                            {
                                var msg = C.R("Outbound_001230");

                                dicLogBusinessList[logid].Add(msg);
                                reuslt.Add(new SyncResult
                                {
                                    WH_ID = item.WH_ID,
                                    DATA_ID = item.SHIPPING_ORDER_ID,
                                    DATA_LINE_ID = item.LINE_ID.ToString(),
                                    IS_OK = "N",
                                    LOG_ID = logid,
                                    ERROR_MSG = string.Format(C.R("{0},{1}{2}"),
                                        item.SHIPPING_ORDER_ID, item.SKU_ID, msg),
                                    
                                });
                                continue;
                            }
                            else
                            {
                                dicLogBusinessList[logid].Add(C.R("Outbound_000204"));
                                try
                                {
                                    // The transaction wraps all updates and inserts for the group.
                                    // Success needs both cundo.Commit and trans.Commit; failure
                                    // needs both Reset and Rollback.
                                    using (var trans = cundo.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                                    {
                                        try
                                        {
                                            // Summary mode applies when this exact item is a key
                                            // in the summary dictionary. The generated rows are
                                            // then spread across several lines of the same order
                                            // instead of being credited to this line alone.
                                            if (_summaryStockupShippingOrderDetails != null && _summaryStockupShippingOrderDetails.Count > 0 && _summaryStockupShippingOrderDetails.ContainsKey(item))
                                            {
                                                var lineIds = _summaryStockupShippingOrderDetails[item].Select(n => n.LINE_ID).ToArray();
                                                var detailLines = crepos.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID), true, false);
                                                // k indexes stockupDetails across all detail lines,
                                                // so each generated row is consumed once and the
                                                // next line continues where the previous one
                                                // stopped.
                                                var k = 0;
                                                //如果hash表中key大于1 表示该行物料有占用其它物料，此时表示该物料已有替代料 则此时库存备货表不能获取该物料的信息
                                                if (stockupDetails.Any(n => n.GetReplaceRatioQty() != 1))
                                                {
                                                    // Thrown inside the transaction, it is caught by the
                                                    // inner handler, which rolls back and records a
                                                    // failure.
                                                    throw new BusinessException(C.R("订单:" + item.SHIPPING_ORDER_ID + "行号:" + item.SKU_ID + "使用替代料,不支持汇总备货"));
                                                }

                                                foreach (var detail in detailLines)
                                                {
                                                    LogEx.LogInfo(
                                                        $"订单：{detail.SHIPPING_ORDER_ID}，行号：{detail.LINE_ID},循环处理备货数量");
                                                    // Database sum of the still-unpicked open stock-up
                                                    // quantity already on this order line, used to work
                                                    // out what the line still needs.
                                                    decimal? sumstockupTmp = crepos.GetQueryableByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == detail.LINE_ID
                                                                                                                                  && new int[] { 10, 20 }.Contains(p.STOCKUP_STATUS_SC)
                                                                                                                                  && p.STOCKUP_QTY - p.PICKED_QTY > 0, false)
                                                        .Sum(p => p.STOCKUP_QTY - p.PICKED_QTY);

                                                    LogEx.LogError(
                                                        $"订单：{detail.SHIPPING_ORDER_ID}，行号：{detail.LINE_ID},查询获取当前已备货量：{sumstockupTmp}");
                                                    // needStockup is computed by GetDecReduce from the
                                                    // ordered quantity and the allocated, picked,
                                                    // shipped and open stock-up quantities.
                                                    decimal needStockup = CommonMethod.GetDecReduce(detail.ORDER_QTY,detail.ALLOCATED_QTY,detail.PICKED_QTY,detail.SHIPPED_QTY,sumstockupTmp);
                                                    decimal sumStockup = 0;
                                                    //订单还没有备满 同时遍历备货信息
                                                    for (; needStockup > 0 && stockupDetails.Count != k; k++)
                                                    {
                                                        var stockItem = stockupDetails[k];
                                                        stockItem.ORDER_LINE_ID = detail.LINE_ID;
                                                        //总体备货数量大于等于需要的数量
                                                        if (needStockup >= stockItem.STOCKUP_QTY)
                                                        {
                                                            sumStockup += stockItem.STOCKUP_QTY ?? 0;
                                                            needStockup = needStockup - (stockItem.STOCKUP_QTY ?? 0);
                                                        }
                                                        else
                                                        {
                                                            sumStockup += needStockup;
                                                            var stockIt2 = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockItem);
                                                            stockIt2.STOCKUP_QTY = stockIt2.STOCKUP_QTY - needStockup;
                                                            stockItem.STOCKUP_QTY = needStockup;
                                                            //明细多次备货每次备货后面的备货记录
                                                            stockupDetails.Add(stockIt2);
                                                            // The copy was appended before Max runs, but it
                                                            // shares the original's LINE_ID, so the new id is
                                                            // still one above the highest in the list.
                                                            stockIt2.LINE_ID = stockupDetails.Max(n => n.LINE_ID) + 1;
                                                            needStockup = 0;
                                                        }
                                                    }
                                                    detail.STOCKUP_QTY = CommonMethod.GetDecPlus(detail.STOCKUP_QTY, sumStockup);
                                                    // The line becomes Stockup once stocked reaches
                                                    // ordered, otherwise PartStockup.
                                                    detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY >= detail.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                                                    if (detail.LINE_ID == item.LINE_ID)
                                                    {
                                                        // Only the line that triggered the summary carries
                                                        // this call's logid as TRANSACTION_ID.
                                                        detail.TRANSACTION_ID = logid;
                                                    }
                                                    detail.ConvertNULL();
                                                    crepos.Update(detail); 
                                                    // Once every generated row is used, the remaining
                                                    // summary lines are left untouched.
                                                    if (k == stockupDetails.Count) break;
                                                }
                                            }
                                            else
                                            {
                                                // 获取订单的备货信息，并且更新
                                                var detail = crepos.GetByID<shipping_order_detail>(item.SHIPPING_ORDER_ID, item.LINE_ID);
                                                // Single-line mode credits the whole generated
                                                // quantity to this line, using each row's
                                                // GetDetailStockupQty of its STOCKUP_QTY.
                                                detail.STOCKUP_QTY = CommonMethod.GetDecPlus(detail.STOCKUP_QTY, stockupDetails.Sum(n => n.GetDetailStockupQty(n.STOCKUP_QTY)));
                                                //根据备货配置规则，需要全部备完
                                                if (!string.IsNullOrEmpty(rule.STOCKUP_RULE_ID))
                                                {
                                                    var stockrule = crepos.GetByID<stockup_rule>(rule.STOCKUP_RULE_ID);
                                                    // A rule with IS_WHOLE_ORDER_STOCK "Y" rejects
                                                    // partial stocking; the exception rolls back the
                                                    // line update and the inserts.
                                                    if (stockrule.IS_WHOLE_ORDER_STOCK == "Y" && detail.STOCKUP_QTY < detail.ORDER_QTY)
                                                    {
                                                        throw new BusinessException(C.R($"订单:{detail.SHIPPING_ORDER_ID}行号:{detail.LINE_ID} 备货失败"));
                                                    }
                                                }
                                                detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY >= detail.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                                                detail.TRANSACTION_ID = logid;
                                                detail.ConvertNULL();
                                                crepos.Update(detail);
                                            }

                                            if (stockupDetails.Any())
                                            {
                                                // Appends the new rows to the per-SKU cache, so
                                                // later lines and groups in this call account for
                                                // them.
                                                foreach (var groupByStock in stockupDetails.GroupBy(n => n.SKU_ID))
                                                {
                                                    var key = groupByStock.Key;
                                                    if (!stockupDetailHash.ContainsKey(key))
                                                    {
                                                        stockupDetailHash.Add(key, groupByStock.ToList());
                                                    }
                                                    else
                                                    {
                                                        stockupDetailHash[key].AddRange(groupByStock.ToList());
                                                    }
                                                }
                                                var shippingStockupDetailsTemp = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<shipping_stockup_detail>>(stockupDetails);
                                                //批量安装界面，可能出于备货明细的LineId相同的情况，再次循环修改等待插入的行ID
                                                try
                                                {
                                                    LogEx.LogInfo("批量添加备货信息");
                                                    // Collects every row whose LINE_ID is shared with
                                                    // another, flattened into one list.
                                                    var lstStockupTmp=shippingStockupDetailsTemp.GroupBy(g => g.LINE_ID).Where(s => s.Count() > 1)
                                                        .SelectMany(s => s).ToList();
                                                    if (lstStockupTmp.Any())
                                                    {
                                                        // Every collected row except the very first is
                                                        // renumbered to one above the current maximum for
                                                        // its ORDER_LINE_ID. Max is re-evaluated each time,
                                                        // so three rows with LINE_ID 1 end up as 1, 2 and 3.
                                                        foreach (var sitem in lstStockupTmp.Skip(1))
                                                        {
                                                            sitem.LINE_ID = shippingStockupDetailsTemp
                                                                .Where(w => w.ORDER_LINE_ID == sitem.ORDER_LINE_ID)
                                                                .Max(m => m.LINE_ID) + 1;
                                                        }
                                                    }
                                                    // A failed insert is retried once with the same
                                                    // rows. A second failure is rethrown to the
                                                    // transaction handler.
                                                    crepos.BatchInsert(shippingStockupDetailsTemp.ToArray());
                                                    LogEx.LogInfo("批量添加备货信息结束");
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogEx.LogInfo("批量添加备货信息错误1");
                                                    LogEx.LogError(ex); 
                                                    try
                                                    {  crepos.BatchInsert(shippingStockupDetailsTemp.ToArray());
                                                    }
                                                    catch (Exception ex1)
                                                    {
                                                        LogEx.LogInfo("批量添加备货信息错误2");
                                                        LogEx.LogError(ex1);
                                                        throw;
                                                    }
                                                  
                                                }
                                                
                                                //同时如果是组装件，需要绑定资源
                                                if (isMainComponent)
                                                {
                                                    allStockupList.AddRange(shippingStockupDetailsTemp);
                                                    UpdateStockupBomInfo(item, bomDetailList, false,
                                                        shippingStockupDetailsTemp, crepos);
                                                }
                                                DataDefaultRuleStockupDetailProcessor dataDefaultStockupDetailProcessor =
                                                    wwc.Resolve<DataDefaultRuleStockupDetailProcessor>();
                                                shippingStockupDetailsTemp.ForEach(f =>
                                                {
                                                    // The processor is re-initialised per row's owner,
                                                    // and defaults apply only when that owner has
                                                    // settings.
                                                    dataDefaultStockupDetailProcessor.Init(f.OWNER_ID,null);
                                                    if (dataDefaultStockupDetailProcessor.HasSetting)
                                                    {
                                                        //根据订单行字段信息作为默认首选顺序。
                                                        dataDefaultStockupDetailProcessor.SetShippingOrderStockupDetailData(f);
                                                        dataDefaultStockupDetailProcessor.SetDataDefault(f);
                                                    }
                                                });
                                                // Updates the in-memory item, which later groups of
                                                // this line use for remainQty. If STOCKUP_QTY was
                                                // null, the lifted addition keeps it null.
                                                item.STOCKUP_QTY = item.STOCKUP_QTY +
                                                                   shippingStockupDetailsTemp.Sum(s => s.GetDetailStockupQty());

                                                // The unit of work is committed first, then the
                                                // database transaction that contains it.
                                                cundo.Commit();
                                                trans.Commit();
                                            }
                                            // The success entry is added after both commits.
                                            reuslt.Add(new SyncResult
                                            {
                                                WH_ID = item.WH_ID,
                                                DATA_ID = item.SHIPPING_ORDER_ID,
                                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                                IS_OK = "Y",
                                                ERROR_MSG = ""
                                               
                                            });
                                        }
                                        catch (Exception ex)
                                        {
                                            LogEx.LogInfo("备货提交错误1");
                                            LogEx.LogError(ex);
                                            // Discards pending unit-of-work changes before rolling
                                            // back, so the container holds no half-applied state.
                                            cundo.Reset();
                                            trans.Rollback();
                                            reuslt.Add(new SyncResult
                                            {
                                                WH_ID = item.WH_ID,
                                                DATA_ID = item.SHIPPING_ORDER_ID,
                                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                                IS_OK = "N",
                                                LOG_ID = logid,
                                                ERROR_MSG = string.Format(
                                                    "{0},{1}," + C.R("OutboundInfoService_000081") +
                                                    ":{2}", item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(),
                                                    ex.Message.ToString()),
                                                
                                            });
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catches failures outside the inner handler, such as starting
                                    // the transaction or rolling it back.
                                    LogEx.LogInfo("备货提交错误2");
                                    LogEx.LogError(ex);
                                    LogEx.LogError("出库单：" + logid + "自动备货异常：" + ex.Message + ex.StackTrace);
                                    reuslt.Add(new SyncResult
                                    {
                                        WH_ID = item.WH_ID,
                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                        DATA_LINE_ID = item.LINE_ID.ToString(),
                                        IS_OK = "N",
                                        LOG_ID = logid,
                                        ERROR_MSG = string.Format(
                                            "{0},{1}," + C.R("OutboundInfoService_000081") +
                                            ":{2}", item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(),
                                            ex.Message.ToString()),

                                    });
                                }
                            }
                        }
                    }

                    #region 发送自动备货下发WCS消息

                    // Started without waiting, and only for groups that reached the commit step,
                    // whether they succeeded or failed. Errors inside are logged and never reach
                    // the returned results, and the task may still run after the method returns.
                    MultiTaskFactory.RunTask(() =>
                     {
                         #region 发送自动备货下发WCS消息

                         // Uses its own container because the task can outlive the group's
                         // container, which is disposed when the loop moves on.
                         using (var commitBeforeChild = UnityTool.GetCreateChildContainer(ref wh))
                         {
                             try
                             {
                                 Utils.LogInfo("自动备货下发wcs消息阻塞测试开始时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                                 // Reads this line's Stockup rows with unpicked quantity whose
                                 // rotation rule type allows sending, excluding the two
                                 // multi-goods rule types.
                                 var stockInfos = commitBeforeChild.Resolve<CrudRepositoryBase>().GetByQuery<v_shipping_stockup_detail_info>(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID &&
                                          q.LINE_ID == item.LINE_ID &&
                                          q.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup &&
                                          (q.STOCKUP_QTY - q.PICKED_QTY > 0) &&
                                          ((q.RULE_TYPE == Constant.RuleType.LIFO ||
                                              q.RULE_TYPE == Constant.RuleType.FIFO) ||
                                          (q.RULE_TYPE == Constant.RuleType.FEFO &&
                                              q.EXPIRY_DATE != null) ||
                                          q.RULE_TYPE == Constant.RuleType.LP拣货 ||
                                          q.RULE_TYPE == Constant.RuleType.CASE拣货 ||
                                          (new string[] { Constant.RuleType.按订单拣货, Constant.RuleType.按件拣货 }.Contains(q.RULE_TYPE)
                                           && !string.IsNullOrEmpty(q.SKU_ID)) ||
                                           (q.RULE_TYPE == Constant.RuleType.按箱拣货 && !string.IsNullOrEmpty(q.CASE_ID))) &&
                                           q.RULE_TYPE != Constant.RuleType.多货整车拣货 && q.RULE_TYPE != Constant.RuleType.多货零担拣货);

                                 Utils.LogInfo("自动备货下发wcs消息阻塞测试结束时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                                 LogEx.LogInfo("自动备货发送WCS数据个数：" + stockInfos.Count());

                                 // Messages are built only when the first row's RULE_TYPE is
                                 // Constant.RuleType.按件拣货; other rule types just log completion.
                                 if (stockInfos != null && stockInfos.Count() > 0 && stockInfos.First().RULE_TYPE == Constant.RuleType.按件拣货)
                                 {
                                     // 正常情况下备货成功后下发wcs
                                     Dictionary<string, mc_order_bill> dicOrders = new Dictionary<string, mc_order_bill>();

                                     Utils.LogInfo("循环处理备货信息" + stockInfos.Count());

                                     foreach (var stockInfo in stockInfos)
                                     {
                                         Utils.LogInfo("【" + stockInfo.SHIPPING_ORDER_ID + "_" + stockInfo.LINE_ID + "】--循环处理备货信息开始");
                                         mc_order_bill ms = null;
                                         if (dicOrders.ContainsKey(stockInfo.SKU_ID))
                                         {
                                             ms = dicOrders[stockInfo.SKU_ID];
                                         }
                                         else
                                         {
                                             ms = new mc_order_bill();
                                             ms.ORDER_ID = item.SHIPPING_ORDER_ID;
                                             ms.SEED_WALL_ID = "";
                                             ms.SEED_LOC_ID = "";
                                             ms.SKU_ID = stockInfo.SKU_ID;
                                             ms.DIVISION_ID = item.DIVISION_ID;
                                             ms.WH_ID = item.WH_ID;
                                             ms.MC_ID = "C5";
                                             // Province falls back to the city, then to the
                                             // literal "A区"; the city falls back the same way.
                                             ms.PROVINCE_ID = (item.SHIPPING_TO_PROVINCE ?? item.SHIPPING_TO_CITY) ?? "A区";
                                             ms.CITY_ID = (item.SHIPPING_TO_CITY ?? item.SHIPPING_TO_PROVINCE) ?? "A区";
                                             ms.ORDER_NUMBER = 0;
                                             ms.FLAG = 10;
                                             ms.MC_CC_ID = "";
                                             ms.ADD_WHO = CommonMethod.GetLogUserName();
                                             ms.ADD_DATE = DateTime.Now;
                                             ms.WCS_CREATE_TIME = DateTime.Now;

                                             ms.STORER_ID = item.OWNER_ID;
                                             ms.EXPIRY_DUE_DATE = stockInfo.EXPIRY_DATE;
                                             ms.CASE_QTY = 0;
                                             ms.EACH_QTY = 0;
                                             ms.BATCH_NUMBER = 0;
                                             ms.ORDER_PRI = 0;
                                         }
                                         if (loginUser.CurDeskWareHouse.IsModwise == "Y")
                                         {
                                             // In modwise warehouses INV_KEY_ID is rebuilt from
                                             // LPN, case and quantity for each row, so the last
                                             // row of a SKU wins.
                                             ms.INV_KEY_ID = stockInfo.LPN_ID + "-" + stockInfo.CASE_ID + "-" + stockInfo.STOCKUP_QTY;
                                         }
                                         if (!loginUser.CurDeskWareHouse.IsModwise .Equals("Y"))
                                         {
                                             // Outside modwise, EACH_QTY sums the stocked quantity
                                             // of every row of the SKU.
                                             ms.EACH_QTY = ms.EACH_QTY + stockInfo.STOCKUP_QTY;
                                         }
                                         // BATCH_NUMBER accumulates, per row, the value
                                         // GetDecReduce computes from allocated and picked
                                         // quantities.
                                         ms.BATCH_NUMBER = ms.BATCH_NUMBER + CommonMethod.GetDecReduce(stockInfo.ALLOCATED_QTY,stockInfo.PICKED_QTY);
                                         // Keeps the smallest non-zero rotation rule id. Rows with
                                         // 3, 1 and 2 give 3, then 1, and it stays 1.
                                         if (ms.ORDER_PRI == 0 || ms.ORDER_PRI > stockInfo.ROTATION_RULE_ID)
                                         {
                                             ms.ORDER_PRI = stockInfo.ROTATION_RULE_ID;
                                         }
                                         if (dicOrders.ContainsKey(stockInfo.SKU_ID) == false)
                                         {
                                             dicOrders.Add(stockInfo.SKU_ID, ms);
                                         }
                                         Utils.LogInfo("【" + stockInfo.SHIPPING_ORDER_ID + "_" + stockInfo.LINE_ID + "】--循环处理备货信息结束");
                                     }

                                     #region 发送WCS消息  获取 CP1 和C5
                                     // Keeps locations in area "CP1" or the inventory-merge area
                                     // whose X_COORD equals the first row's WAVE_WORK_DIV_ID.
                                     var locs = this.LocInfos().Where(l => new string[] { "CP1", Constant.InventoryMergeLocAreaID }.Contains(l.LOC_AREA_ID)
                                                                                                 &&  l.X_COORD == stockInfos.First().WAVE_WORK_DIV_ID  ).ToList();

                                     Utils.LogInfo("处理发送WCS消息，获取CP1 C5 巷道数：" + JsonConvert.SerializeObject(locs));

                                     Utils.LogInfo("处理发送WCS消息，获取的订单信息hash表数量：" + dicOrders.Count());

                                     foreach (var stockInfo in stockInfos)
                                     {
                                         // The dictionary lookup cannot miss, because the previous
                                         // loop added a bill for every SKU in stockInfos.
                                         Utils.LogInfo("【" + stockInfo.SHIPPING_ORDER_ID + "_" + stockInfo.LINE_ID + "】--处理发送WCS消息,订单信息hash表：" + JsonConvert.SerializeObject(dicOrders[stockInfo.SKU_ID]));

                                         // Every row gets an empty pallet for its case and
                                         // quantity in "C5", followed by a move-inventory order
                                         // built from the same bill dictionary and filtered
                                         // locations.
                                         this.CreateEmptyPallet(
                                                    stockInfo.CASE_ID,
                                                    stockInfo.STOCKUP_QTY,
                                                    0,
                                                    "C5",
                                                    stockInfo.SEED_LOC_ID,
                                                    stockInfo.WH_ID,
                                                    stockInfo.SEED_WALL_ID,
                                                    commitBeforeChild.Resolve<CrudRepositoryBase>(),
                                                    CommonMethod.GetLogUserName(),
                                                    isModwise: loginUser.CurDeskWareHouse.IsModwise);

                                         CreateMoveInventoryOrder(stockInfo, dicOrders, commitBeforeChild.WorkContext as IWmsWorkContext, locs);
                                         Utils.LogInfo("【" + stockInfo.SHIPPING_ORDER_ID + "_" + stockInfo.LINE_ID + "】--处理发送WCS消息结束");
                                     }
                                     #endregion
                                 }

                                 Utils.LogInfo("处理发送WCS消息结束....");
                             }
                             catch (Exception ex)
                             {
                                 Utils.LogError(ex);
                             }
                         }

                         #endregion
                     });
                    #endregion
                }
            }

            // Returns only the entries gathered synchronously; outcomes of the background WCS
            // tasks are not included.
            return reuslt;
        }

        /// <summary>
        /// The locations of the warehouse-control system (WCS) with their area and X coordinate, read by the
        /// WCS stock-up message: which system holds them and how they are read is shown nowhere in the tree.
        /// </summary>
        private List<(string LOC_AREA_ID, string X_COORD)> LocInfos()
        {
            throw new NotSupportedException("OutboundInfoService.LocInfos is not in this tree.");
        }

        /// <summary>
        /// Creates an empty pallet for a stocked-up case in the warehouse-control system ("C5"): its table and
        /// values are shown nowhere in the tree.
        /// </summary>
        private void CreateEmptyPallet(string caseId, decimal? qty, decimal emptyQty, string mcId, string seedLocId, string whId,
            string seedWallId, CrudRepositoryBase crud, string userName, string isModwise = null)
        {
            throw new NotSupportedException("OutboundInfoService.CreateEmptyPallet is not in this tree.");
        }

        /// <summary>
        /// Creates the warehouse-control system's move-inventory order for a stocked-up record (SCM.WCS9 move
        /// inventory request): its fields and target are shown nowhere in the tree.
        /// </summary>
        private void CreateMoveInventoryOrder(v_shipping_stockup_detail_info stockInfo, Dictionary<string, mc_order_bill> orders,
            IWmsWorkContext unity, List<(string LOC_AREA_ID, string X_COORD)> locs)
        {
            throw new NotSupportedException("OutboundInfoService.CreateMoveInventoryOrder is not in this tree.");
        }
    }
}
