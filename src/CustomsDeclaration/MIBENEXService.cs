/*
 * Backs packing-list operations on outbound orders. The main path reverses shipping history rows.
 * It locks each affected shipping order and line, then loads the history and pick rows. For each
 * shipping order it runs the shipping, pick and allocation processors' Cancel, in that order,
 * against one shared CacheShippingOrderRelatedData. It then trims or deletes order lines,
 * recomputes status and commits once. Other methods reject saves once the matching TMS order
 * reaches a given status code, and filter shipping history by the lot attribute values listed on
 * the login user.
 */
using Autofac;
using AutoMapper;
using Newtonsoft.Json.Linq;
using SCM.TMS7.DTO.OrderInfo;
using SCM.WMS7.DTO.DifferentialDistributeBonded;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.QueryCondition;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.V8.CompleteTask;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Repository.Jobm.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extend;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Enterprise.CommonExtend;
using SCM.WMS7.Service.Inbound.ReceiptTask.UnusualOrder;
using SCM.WMS7.Service.Inbound.ReceiptTask.UnusualOrder.Node;
using SCM.WMS7.Service.Inbound.ReceiptTask.UnusualOrder.RouteNode;
using SCM.WMS7.Service.Outbound.ShippingTask.Extension;
using SCM.WMS7.Service.Tools;
using System;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonOperations;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Expressions.ExpressionMethods;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log.Models;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WMS7.Model.Model;
using Quantum.FrameWorkCore.WMS7.Service.CommonService;
using Quantum.FrameWorkCore.WMSLogic;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LocationMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LotMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.OrderMethod;
using Quantum.Framework;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.JALDAREN;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WMSLogic;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LocationMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.LotMethod;
using Quantum.FrameWorkCore.WMSLogic.CommonMethod.OrderMethod;
using Quantum.FrameWorkCore.WMS7.Service.CommonService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Allocation;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 装箱单子系统
    /// 该类实现，装箱单相关操作的扩展方法
    /// </summary>
    public class MIBENEXService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        #region private

        /// <summary>
        /// Repository behind the history, pick and paged queries below; each use calls it directly
        /// with no null check.
        /// </summary>
        private CrudRepositoryBase _repo;

        #endregion

        /// <summary>
        /// 根据ORDER_ID查询TMS订单状态
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="status"></param>
        public void CheckTMSOrderStatus(string orderId, int status)
        {
            //根据ORDER_ID查询TMS订单状态
            SearchParameters parameters = new SearchParameters();
            // Filters TMS orders by exact ORDER_ID.
            parameters.QueryModel.Items.Add(new ConditionItem() { Field = "ORDER_ID", Value = orderId, Method = QueryMethod.Equal });
            // Remote call to the TMS web API; a null or empty result is treated as the order not
            // existing and throws.
            List<OrderInfoQueryDTO> TMSList = new TMSWebApiServiceClient().GetOrderListByPage(parameters);
            if (TMSList == null || !TMSList.Any())
            { throw new BusinessException(orderId + C.R("NO_DATA")); }
            // If several rows come back, only the first one is checked.
            var TMSOrder = TMSList.First();
            // STATUS_CODE is compared as an integer, so with status 30 an order at code 30 or 40
            // is rejected and one at 20 passes; a non-numeric code makes Convert.ToInt32 throw.
            if (Convert.ToInt32(TMSOrder.STATUS_CODE) >= status)
                throw new BusinessException(orderId + "TMS发货订单数据已经审核，无法进行保存数据，请联系调度或专员处理");
        }

        /// <summary>
        /// 转箱回滚数据( 取消发货、删除转箱明细会进入此方法) 区分整箱或零散转箱 整箱转箱会删除发货明细重新生成，零散转箱则是回退操作
        /// </summary>
        /// <param name="ids"></param>
        public void CancelShippingAndDelDetail(List<string> ids)
        {
            // An empty list returns before anything is resolved or locked.
            if (ids.Count == 0) { return; }
            // One related-data cache is handed to all three processors so each cancel step works
            // on the in-memory state the previous step left.
            var relatedData = UnityFactoryWrap.Resolve<CacheShippingOrderRelatedData>();
            var shippingOrderProcessService = UnityFactoryWrap.Resolve<IShippingOrderProcessService>();
            var allocationProcessor = UnityFactoryWrap.Resolve<AllocationProcessor>();
            var pickProcessor = UnityFactoryWrap.Resolve<PickProcessor>();
            var shippingProcessor = UnityFactoryWrap.Resolve<ShippingProcessor>();

            const string functionCode = "CancelShipping";
            // The using declaration disposes this lock manager when the method exits, including on
            // exceptions.
            using var threadSecurityFlow = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(functionCode, null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            // Scopes the locks to the current warehouse.
            threadSecurityFlow.SetWhId(CommonMethod.GetWhGid());
            
            // .Result blocks on the async query; IDs with no matching history row simply yield
            // fewer rows.
            var detailHistorys = _repo.GetByQueryAsync<shipping_detail_history>(x => ids.Contains(x.SHIPPING_HISTORY_ID)).Result;
            
            foreach (var item in detailHistorys.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }))
            {
                // One lock per distinct shipping order and order line pair, all taken before any
                // data is changed.
                threadSecurityFlow.Init(item.Key.SHIPPING_ORDER_ID, item.Key.ORDER_LINE_ID, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                threadSecurityFlow.Lock();
            }
            //找出变更的记录
            List<string> pickIds = detailHistorys.Select(n => n.PICK_ID).Distinct().ToList();
            // Picks for every order are loaded in one query and split per order below.
            List<shipping_pick_detail> allpickDetails = _repo.GetByQueryAsync<shipping_pick_detail>(x=>pickIds.Contains(x.PICK_ID)).Result;
            // Intermediate commits are prohibited so the changes of every group are saved together
            // by the Commit at the end.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var item in detailHistorys.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                // The order is registered and its history rows attached so the processors read
                // them from the cache.
                relatedData.Register(item.Key);
                relatedData.AttachDetailHistorys(item.ToList());

                var nowPickIds = item.Select(n => n.PICK_ID).Distinct().ToList();
                // Picks are narrowed to this shipping order and to the picks its history rows
                // name.
                var pickDetails = allpickDetails.Where(n => n.SHIPPING_ORDER_ID == item.Key && nowPickIds.Contains(n.PICK_ID)).ToList();
                relatedData.AttachPicks(pickDetails);

                //初始化处理器
                shippingProcessor.IsUsedNewUpdateOrder = true;
                // Auto commit and status checks are switched off on each processor, so
                // cancellation runs whatever the order status is and nothing is saved before the
                // final Commit.
                shippingProcessor.DisabledAutoCommit();
                shippingProcessor.SetIsProcessIgnoreStatus(true);
                shippingProcessor.SetRelatedData(relatedData);
                shippingProcessor.SetCancelProcessData(item.ToList());
                // Shipping is cancelled first, then pick, then allocation.
                shippingProcessor.Cancel(item.Key);

                pickProcessor.SetRelatedData(relatedData);
                pickProcessor.SkipStep = (int)OrderOptionStep.Pick;
                pickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                pickProcessor.IsUsedNewUpdateOrder = true;
                pickProcessor.DisabledAutoCommit();
                pickProcessor.SetIsProcessIgnoreStatus(true);
                pickProcessor.SetProcessData(pickDetails);
                pickProcessor.Cancel(item.Key);

                allocationProcessor.SetRelatedData(relatedData);
                allocationProcessor.SetIsProcessIgnoreStatus(true);
                allocationProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                allocationProcessor.SkipStep = (int)OrderOptionStep.Pick;
                allocationProcessor.IsUsedNewUpdateOrder = true;
                // Allocation cancels over the pick details produced by pickProcessor, so it has to
                // run after pickProcessor.Cancel.
                allocationProcessor.SetProcessData(pickProcessor.PickDetails);
                allocationProcessor.DisabledAutoCommit();
                allocationProcessor.Cancel(item.Key);

                // ORDER_LINE_ID.Value throws if a history row has no line ID.
                var orderDetailIds = item.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList();
                foreach (var modelDetail in relatedData.GetDetails(orderDetailIds))
                {
                    // E.g. order 10 with allocated, picked and shipped all 0 reduces to 10, equal
                    // to ORDER_QTY, so the line is deleted; with 2 still allocated it reduces to 8
                    // and the line is shrunk instead.
                    decimal? orderQty = CommonMethod.GetDecReduce(modelDetail.ORDER_QTY, modelDetail.ALLOCATED_QTY, modelDetail.PICKED_QTY, modelDetail.SHIPPED_QTY);
                    if (orderQty == modelDetail.ORDER_QTY)
                    {
                        // UDF and lot rows are deleted before the detail itself, and the detail is
                        // dropped from the cache so the status update below no longer counts it.
                        UnitOfWorkWrap.Delete(relatedData.GetDetailUdf(modelDetail.LINE_ID));
                        UnitOfWorkWrap.Delete(relatedData.GetDetailLot(modelDetail.LINE_ID));
                        UnitOfWorkWrap.Delete(relatedData.GetDetail(modelDetail.LINE_ID));
                        relatedData.GetDetails().Remove(modelDetail);
                    }
                    else
                    {
                        // Otherwise the line shrinks by the shipped quantity summed over the
                        // cancelled history rows of this line.
                        modelDetail.ORDER_QTY = CommonMethod.GetDecReduce(modelDetail.ORDER_QTY, item.Where(s => s.ORDER_LINE_ID == modelDetail.LINE_ID).Sum(s => s.SHIPPED_QTY));
                    }
                }
                var shipIds = item.Select(n=>n.SHIPPING_HISTORY_ID).Distinct().ToList();
                // Cancelled history and pick rows are also removed from the cache, so the status
                // recalculation sees only what remains.
                relatedData.GetShippingHistoryDetails().RemoveAll(r => shipIds.Contains(r.SHIPPING_HISTORY_ID));
                relatedData.GetPicks().RemoveAll(r => nowPickIds.Contains(r.PICK_ID));
                // Status is recomputed for this shipping order from the trimmed cache, with
                // triggers off.
                UnityFactoryWrap.Resolve<OutboundFunction>().UpdateShippingOrderStatus(UnityContainer, relatedData, isExecTrigger: false);        
            }
            // Single commit for all groups; the callback sends the event log on a separate
            // warehouse-scoped task context.
            this.Commit(()=> TaskContextExtensions.RunAsync(new TaskContextWithWh(UnityContainer), taskUnity => 
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
            }));
         }

        /// <summary>
        /// 根据用户组下的角色，查询发货历史数据
        /// 该方法中的查询专员权限由查询特定角色的用户，角色otherExtended中的包含该查询专员关键字决定
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<ShippingDetailHistoryQueryDTO> SearchShippingHistoryByUser(SearchParameters search)
        {
            // USERINFO_UDF1 is a comma-separated list, e.g. "A,,B" gives [A, B]; a null or empty
            // list returns no rows rather than running an unfiltered search.
            var userId = UserContext.GetLoginUser().USERINFO_UDF1?.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList();
            if (userId == null || userId.Count==0) return new List<ShippingDetailHistoryQueryDTO>();
            //包转箱
            search.QueryModel.Items.Add(
             new ConditionItem
             {
                 Field = "LOT_ATTR06",
                 Value = userId.ToArray(),
                 Method = QueryMethod.In
             });
             // The caller's search object now carries the LOT_ATTR06 In filter, so reusing it
             // keeps that filter; .Result waits for the paged query.
             return Mapper.Map<List<shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>(_repo.GetByPageAsync<shipping_detail_history>(search).Result.ToList());
        }


        /// <summary>
        /// 同步出库单号到TMS
        /// </summary>
        private void SyncOrderInfoToTMS()
        {
            // Runs on its own warehouse-scoped task context, so the caller does not wait for the
            // TMS task to be created.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(UnityContainer), taskUnity =>
            {
                taskUnity.Resolve<TMSTaskService>().CreateTMSTaskForShippingOrder(SyncOrderInfoOperationDesc.SyncShippingOrderToTMS);
            });

        }

    }

    /// <summary>
    /// 快消操作描述
    /// </summary>
    public class SyncOrderInfoOperationDesc
    {
        /// <summary>
        /// Each constant's value equals its member name and serves as an operation code;
        /// Description holds the display text.
        /// </summary>
        [Description("同步出库单")]
        public const string SyncShippingOrderToTMS = nameof(SyncShippingOrderToTMS);

        [Description("同步出库单明细")]
        public const string SyncShippingOrderDetailToTMS = nameof(SyncShippingOrderDetailToTMS);

        [Description("同步出库订单发货明细")]
        public const string SyncShippingHistoryDetailToTMS = nameof(SyncShippingHistoryDetailToTMS);

    }
}
