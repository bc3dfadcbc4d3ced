/*
 * Chooses the shipping orders for automatic stock-up and hands them on for processing.
 * JqAutoStockup takes either an explicit list of order ids or a filter built from a recent date
 * window, order types, owners and stock-up status. It reads all matching rows in creation-time
 * then id order and keeps the first orderCount ids. It passes those ids to Stockup, which calls
 * JqAutoStockup of the CustomsDeclaration.SolnoRen brisanixService with only those ids. The
 * repository and caches are resolved once in the constructor and held for the life of the service.
 */
using Quantum.FrameWorkCore.CommonModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.CommonAsync;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CommonAsync.MultiAppendTran;
using Quantum.FrameWorkCore.ExceptionEx;
using Autofac;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common.EFExBulkOperator;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 生成生成出库单拣货单
    /// </summary>
    public partial class brisanixService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        private CrudRepositoryBase _repo;
        private CacheShippingOrderRelatedData _shippingRelatedData;
        private CacheOwnerInfo _ownerInfo;
        /// <summary>
        /// The login user is read again on each access and is not cached.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();

        public brisanixService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork
            , UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 备货 of the chosen orders: the customer copy of this service (CustomsDeclaration.SolnoRen.brisanixService)
        /// holds the stock-up of a list of orders; it is run for exactly these ids.
        /// </summary>
        private void Stockup(List<string> shippingOrderIds, StockupOptions options)
        {
            // An empty selection makes no call to the other service.
            if (shippingOrderIds.Count == 0)
            {
                return;
            }
            // The ids are joined with commas, and the limit equals their count, so no selected
            // order is cut off; execDays 0 makes the callee use its default.
            Unity.Resolve<SCM.WMS7.Service.CustomsDeclaration.SolnoRen.brisanixService>()
                .JqAutoStockup(null, null, shippingOrderIds.Count, 0, string.Join(",", shippingOrderIds), null, options);
        }


        /// <summary>
        /// 抢单策略自动拉取
        /// </summary>
        /// <param name="ownerIds">货主（多个分号分割）</param>
        /// <param name="orderTypes">订单类型(多个分号分割)</param>
        /// <param name="orderCount">限制订单数</param>
        /// <param name="execDays">限制日期范围(天数)</param>
        /// <param name="orderIds">订单ID（多个分号分割）</param>
        /// <param name="orderSearchWhere">手自动查询条件</param> 
        /// <param name="options"></param>
        public void JqAutoStockup(string ownerIds, string orderTypes, int orderCount, int execDays, string orderIds
            , string orderSearchWhere, StockupOptions options)
        {
            //订单类型
            List<string>? txnSCs
                = orderTypes?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.ToList();
            // Owner ids, like order types and order ids, are split on commas, and empty pieces are
            // dropped.
            List<string>? ownerIdQuery = ownerIds?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.ToList();
            List<int> stockupStatus = new List<int>()
            {
                ProcessStatus.New,
                ProcessStatus.Processing
            };

            #region Default Values

            // Zero or negative execDays becomes 7, and zero or negative orderCount becomes 100.
            if (execDays <= 0)
            {
                execDays = 7;
            }

            if (orderCount <= 0)
            {
                orderCount = 100;
            }

            #endregion

            #region 默认条件

            //处理近几天内的订单
            var lastDate = DateTime.Now;
            // The current time is cut to midnight, so with execDays 7 the window starts at
            // midnight seven days before today, whatever the hour of the call.
            lastDate = Convert.ToDateTime(lastDate.ToString("yyyy-MM-dd 00:00:00"));
            var dayAgo = lastDate.AddDays(-1 * execDays);
            var ids = orderIds?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.ToList();
            List<ConditionItem>? items = new List<ConditionItem>();
            // When order ids are given, they are the only condition, and the date, type, owner and
            // status filters are left out.
            if (ids != null && ids.Any())
            {
                items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = ids.ToArray()
                });
            }
            else
            {
                items.Add(new ConditionItem()
                {
                    Field = "CREATED_DATE",
                    Method = QueryMethod.GreaterThanOrEqual,
                    Value = dayAgo
                });

                //单据类型
                if (txnSCs != null && txnSCs.Any())
                {
                    items.Add(new ConditionItem()
                    {
                        Field = "ORDER_TYPE_SC",
                        Method = QueryMethod.In,
                        Value = txnSCs.ToArray()
                    });
                }

                //货主
                if (ownerIdQuery != null && ownerIdQuery.Any())
                {
                    items.Add(new ConditionItem()
                    {
                        Field = "OWNER_ID",
                        Method = QueryMethod.In,
                        Value = ownerIdQuery.ToArray()
                    });
                }

                //抢单计算状态
                if (stockupStatus != null && stockupStatus.Any())
                {
                    // Only orders whose stock-up status is New or Processing are chosen.
                    items.Add(new ConditionItem()
                    {
                        Field = "STOCKUP_STATUS_SC",
                        Method = QueryMethod.In,
                        Value = stockupStatus.ToArray()
                    });
                }
            }

            //默认按照创建时间/单号排序顺序处理
            var shippingOrderIds = CommonMethod.FetchAllData<v_shipping_list>(Unity,
                    items, "CREATED_DATE ASC,SHIPPING_ORDER_ID ASC"
                    , prefix: string.IsNullOrWhiteSpace(orderSearchWhere) ? "" : orderSearchWhere)
                .Select(s => s.SHIPPING_ORDER_ID)
                .Take(orderCount)
                .ToList();

            #endregion

            // The logged count is taken after Take, so it is at most orderCount.
            LogEx.LogInfo($"本次处理单据量，{shippingOrderIds.Count}");
            Stockup(shippingOrderIds, options);
        }

        /// <summary>
        /// Writes each entry as its own info log line, and does nothing when the list is null or
        /// empty.
        /// </summary>
        private void AddLogs(List<string> logs)
        {
            if (logs == null || !logs.Any())
            {
                return;
            }

            logs.ForEach(f =>
            {
                LogEx.LogInfo(f);
            });
        }
    }
}
