/*
 * Runs stock allocation for shipping-order lines, one shipping order at a time. Open order
 * details, lots and the highest pick-line sequence numbers are loaded for every order up front and
 * shared across the loop. Each order then runs through its own child container, allocation
 * processor and unit of work. A failure in one order is caught and reported without stopping the
 * rest, so the result list holds one entry per order that was processed or failed.
 */
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common.Operator;
using Quantum.FrameWorkCore.CrudExtensions;
using Quantum.FrameWorkCore.DBProvider;
using Quantum.FrameWorkCore.DynamicExtensions.Extend;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Entity;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Guard;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.Contract.IService.Configration;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mapping.Scmwms;
using SCM.WMS7.DTO.Meta;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.WmsMag;
using SCM.WMS7.DTO.ResponseDTO;
using SCM.WMS7.DTO.ResponseDTO.WmsMag;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Admin;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MetaData.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.BaseInfoProcessor;
using SCM.WMS7.Service.Common.Processor.OnHandProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.RFProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Admin;
using SCM.WMS7.Service.Mapping.WmsMag;
using SCM.WMS7.Service.Merge.ASN;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 线程波次分配
        /// </summary>
        /// <param name="allocatePickData"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public List<SyncResult> ThreadWaveDistributeAllocate(List<ShippingPickDetailQueryDTO> allocatePickData, IWmsWorkContext unity)
        {
            List<SyncResult> state = new List<SyncResult>();
            var cacheRule = unity.Resolve<CacheRuleInfo>();
            var shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            // The shared cache is switched out of no-tracking mode before Fill loads the entities
            // that are later handed to the unit of work.
            shippingRelatedData.IsNoTracking = false;

            var models = new List<shipping_order_detail>();
            var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            var orderIds = allocatePickData.Select(n => n.SHIPPING_ORDER_ID).Distinct() .ToList();
            var shippingOrders = new List<shipping_order>();
            var tradePartners = new List<shipping_trade_partner>();
            var transports = new List<shipping_transport>();
            var udfs = new List<shipping_udf>();
            var processes = new List<shipping_process>();
            var processLists = new List<shipping_process_list>();
            // The detail filter keeps lines with open quantity that are not cancelled or closed.
            // For example, ordered 10 with allocated 4, picked 3 and shipped 2 sums to 9, so the
            // line is kept; with shipped 3 the sum is 10 and it is dropped.
            shippingRelatedData.Fill(orderIds, shippingOrders, processes, processLists, models, tradePartners, transports, udfs, null, null, null, null,
                n => n.ORDER_QTY > (n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY)
                && !invalidStatus.Contains(n.ORDER_STATUS_SC), null, null, null, null, null, null);

            // Throws only when no order in the whole batch has an open line.
            if (!models.Any())
            {
                throw new BusinessException("没有需要处理的订单");
            }
            // Lots are read once for every order here and split per order at InitData.
            var lots = crud.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            // Builds a map of each order's highest existing pick-detail SEQ_NO, with null counted
            // as 0. Orders without pick details get no entry.
            var lines = crud.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false)
                .GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new { SHIPPING_ORDER_ID = n.Key, SEQ_NO = n.Max(m => m.SEQ_NO) }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
            var skuIds = models.Select(n => n.SKU_ID).Distinct().ToArray();
            // The owner comes from the first detail alone, preferring SKU_OWNER_ID, and every SKU
            // in the batch is cached under it.
            var ownerId = models.First().SKU_OWNER_ID ?? models.First().OWNER_ID;
            var ownerData = unity.Resolve<CacheOwnerInfo>();

            // With no owner, SKU and allocation-rule caching is skipped.
            if (!string.IsNullOrEmpty(ownerId))
            {
                ownerData.CacheOutboundSkuInfos(ownerId, skuIds);
                ownerData.CacheAllocateRuleInfo(cacheRule, ownerId, skuIds);
            }

            var config = unity.GetWh();
            foreach (var group in allocatePickData.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                var shippingOrderId = group.Key;
                // The child container is disposed at the end of each iteration, including after
                // continue or an exception.
                using var context = UnityTool.GetCreateChildContainer(config);
                try
                {
                    var _unitofWork = context.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    var processor = context.Resolve<AllocationProcessor>();
                    processor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, IsNewUpdateOrder = true });
                    processor.SetRuleData(cacheRule);
                    var lineIds = group.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
                    // This filter is narrower than the one in Fill: only lines in this group, with
                    // status New and remaining quantity above zero.
                    shippingRelatedData.Register(shippingOrderId, n => (n.ORDER_QTY - (n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY) > 0) &&
                           n.ORDER_STATUS_SC == OrderStatus.New && lineIds.Contains(n.LINE_ID));

                    var orders = shippingRelatedData.GetDetails();
                    // An order with no matching lines is skipped and adds no SyncResult, so
                    // results do not line up with the groups by index.
                    if (orders.Count == 0) continue;
                    shippingRelatedData.InitData(null, null, null, null, null, null, null, null, null, lots.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList(), null, lines, null, null);

                    // Auto-commit is off because the unit of work below commits the processor's
                    // changes.
                    processor.DisabledAutoCommit();
                    processor.SetRelatedData(shippingRelatedData);
                    processor.SetOwnerData(ownerData);
                    processor.BeforeUpdateOrderFunc = () =>
                    {
                    };

                    // Commits are blocked while the processor runs. They are re-enabled afterwards
                    // and committed once, so each order's changes land together or not at all.
                    _unitofWork.Trackings(orders);
                    _unitofWork.ProhibitCommit();
                    processor.SetProcessData(group.ToList());
                    processor.Exceute(shippingOrderId);
                    _unitofWork.ResetCommit();
                    _unitofWork.Commit();
                    // A success entry is added only after the commit returns.
                    state.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = C.R("WebApiService_000224") });
                }
                catch (Exception ex)
                {
                    // A failed order is recorded with "N" and the exception's message.
                    state.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message ?? "" });
                }
            }
            return state;
        }

    }
}
