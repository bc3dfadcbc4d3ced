/*
 * Creates and allocates empty-pallet outbound requests, and answers read-only lookups of shipping
 * order IDs, details, pick state and wave membership. For the empty-pallet request, the first
 * "EmptyLpn" order created today is reused, or one is created. A detail line sized to the SKU's
 * level-4 pack is then added to it. The order is allocated under a per-order lock, and the new
 * pick lines are pointed at the requested location, all inside one database transaction. The
 * allocation message is sent on a background task only after that transaction commits. The query
 * methods apply a dynamic QueryModel filter or a plain predicate to views and tables and return
 * IDs or rows.
 */
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommandHandler;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ServiceResult;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common;
using SCM.CONTRACT.Cloud;
using SCM.CONTRACT.Mobile.ModelDto;
using SCM.Contract.Common.IService;
using SCM.Contract.Common.ModelDto;
using SCM.Contract.Common.ModelDto.Query;
using SCM.Contract.Common.ModelQuery;
using SCM.Contract.Configration.ModelDto;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Ctm;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.PDA.RF;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.EnumType;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Receive;
using SCM.WMS7.Service.ViewModels;
using SCM.WMS7.Service.Warehouse;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        #region 接口

        #region B2B添加空托出库
        /// <summary>
        /// Returns an empty string on success. It returns a localized message when the SKU, its
        /// pack ID or its level-4 pack row is missing; any other exception rolls back and is
        /// rethrown. taskType also serves as the SKU ID looked up under the owner, so a blank value
        /// falls back to a fixed default code.
        /// </summary>
        public string EmptyPalletOutApplication(string toLoc, string taskType,string ownerID)
        {
            if (string.IsNullOrEmpty(taskType))
            {
                taskType = "LKBZ";
            }
            // Half-open window for "today": a call at 15:30 matches orders created from 00:00
            // today up to, but not including, 00:00 tomorrow.
            var startDate = DateTime.Now.Date;
            var endDate = DateTime.Now.AddDays(1).Date;
            // The intermediate _unitofWork.Commit calls run inside this transaction, so the new
            // order, its detail and the allocation only become durable at tran.Commit.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var baseInfoService = _unity.Resolve<BaseInfoService>();

                    var wh = CommonMethod.GetWh(_unity);
                    var user = UserContext.GetLoginUser();

                    // The first matching order is taken, so every request on the same day appends
                    // to that one order.
                    shipping_order shippingOrder = _crud.GetByQuery<shipping_order>(s => s.CREATED_DATE >= startDate
                    && s.CREATED_DATE < endDate && s.ORDER_TYPE_SC == "EmptyLpn").FirstOrDefault();
                    var dataModels = new List<object>();
                    var outboundService = _unity.Resolve<OutboundInfoService>();
                    var allProcessor = _unity.Resolve<AllocationProcessor>();
                    var outboundServiceFun = _unity.Resolve<OutboundFunction>();

                    //增加空托出入库
                    string ownerId = string.Empty;
                    // An existing order fixes the owner, and the ownerID argument is then ignored.
                    // When the order must be created, ownerID is used, or the user's default owner
                    // if it is blank.
                    if (shippingOrder == null)
                    {
                        if (string.IsNullOrEmpty(ownerID))
                        {
                             ownerId = CommonMethod.GetDefaultOwnerIdByUser(user);
                        }
                        else
                        {
                            ownerId = ownerID;
                        }
                    }
                    else
                    {
                        ownerId = shippingOrder.OWNER_ID;

                    }


                    // The SKU is fetched by owner and taskType, so a missing combination ends the
                    // call with a message rather than an exception.
                    var skuModel = _crud.GetByID<sku>(ownerId, taskType);
                    if (skuModel == null)
                    {
                        return string.Format(C.R("Outbound_001139"), ownerId, taskType);
                    }
                    if (string.IsNullOrEmpty(skuModel.PACK_ID))
                    {
                        return string.Format(C.R("Outbound_001140"), ownerId, taskType);
                    }
                    // The order quantity comes from the level "4" pack row, so each request orders
                    // exactly that pack quantity.
                    var pack = _crud.Get<pack_detail>(p => p.PACK_ID == skuModel.PACK_ID && p.PACK_LEVEL == "4", false);
                    if (pack == null)
                    {
                        return string.Format(C.R("Outbound_001141"), skuModel.PACK_ID);
                    }
                    // The new order is saved, committed and read back so that its generated
                    // SHIPPING_ORDER_ID and EXTERNAL_ORDER_ID are available for the detail line
                    // below.
                    if (shippingOrder == null)
                    {
                        var dtoShippingOrder = new ShippingOrderEditDTO();
                        dtoShippingOrder.OWNER_ID = ownerId;
                        dtoShippingOrder.ORDER_STATUS_SC = OrderStatus.New.ToString();
                        dtoShippingOrder.IS_ACTIVE = "Y";
                        dtoShippingOrder.ORDER_TYPE_SC = "EmptyLpn";
                        dtoShippingOrder.WH_ID = wh.WH_GID;

                        dtoShippingOrder.IS_BILLING = "N";
                        dtoShippingOrder.IS_CANCEL = "N";
                        dtoShippingOrder.IS_EDI_SYNC = "N";
                        dtoShippingOrder.IS_EDI_SYNC_T = "N";
                        dtoShippingOrder.IS_INVOICE_PRINT = "N";
                        dtoShippingOrder.IS_RECEIPT_PRINT = "N";
                        dtoShippingOrder.IS_WAVE = "N";

                        dataModels.Add(dtoShippingOrder);
                        baseInfoService.Save("SHIPPING_ORDER", dataModels);
                        _unitofWork.Commit();

                        shippingOrder = _crud.GetByQuery<shipping_order>(s => s.CREATED_DATE >= startDate
                            && s.CREATED_DATE < endDate && s.ORDER_TYPE_SC == "EmptyLpn").FirstOrDefault();
                        // Cleared so the detail save below receives only the detail DTO.
                        dataModels.Clear();
                    }
                    var dtoShippingOrderDetail = new ShippingOrderDetailEditDTO();
                    dtoShippingOrderDetail.SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID;
                    dtoShippingOrderDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();
                    dtoShippingOrderDetail.OWNER_ID = skuModel.OWNER_ID;
                    dtoShippingOrderDetail.SKU_ID = skuModel.SKU_ID;
                    dtoShippingOrderDetail.PACK_ID = skuModel.PACK_ID;
                    dtoShippingOrderDetail.ORDER_QTY = pack.PACK_QTY;
                    dtoShippingOrderDetail.EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID;
                    dtoShippingOrderDetail.ALLOCATE_CONTROL = "30";
                    dataModels.Add(dtoShippingOrderDetail);
                    baseInfoService.Save("SHIPPING_ORDER_DETAIL", dataModels);
                    _unitofWork.Commit();

                    // Allocation runs under a lock named for this shipping order and tied to the
                    // current warehouse. Concurrent requests against the same daily order
                    // therefore do not allocate it at the same time.
                    using (var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager("Shipping", shippingOrder.SHIPPING_ORDER_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
                    {
                        quantumLock.SetWhId(CommonMethod.GetWhGid(_unity));
                        quantumLock.Lock();

                        #region 出库分配
                        // Every detail of the order still in New status is allocated, not only the
                        // line just added, so earlier unallocated lines from the same day are
                        // processed too.
                        var detailIds = _crud.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID
                         && c.ORDER_STATUS_SC == OrderStatus.New, true)
                             .ToList();
                        foreach (var detail in detailIds)
                        {
                            allProcessor.SetProcessData(detail);
                            allProcessor.DetialExceute();
                        }

                        // Pick lines still in New status after allocation are sent to toLoc and
                        // flagged so that device tasks get created for them.
                        var pickDetails = _crud.GetByQuery<shipping_pick_detail>(s =>
                            s.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID
                            && s.ORDER_STATUS_SC == OrderStatus.New).ToList();

                        foreach (var pick in pickDetails)
                        {
                            pick.TO_LOC = toLoc;
                            pick.IS_CREATE_DEVICE_TASK = "Y";
                            _crud.Update(pick);
                        }

                        #endregion
                        _unitofWork.Commit();
                    }
                    tran.Commit();
                    //发送分配消息
                    LogEx.LogInfo(C.R("自动分配:发送分配消息"));
                    // Runs after the commit on a background task that resolves its own service
                    // from the task container. The message therefore only follows committed data
                    // and does not delay the return to the caller.
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                    {
                        var service = taskUnity.Resolve<OutboundInfoService>();
                        service.SendOrderAllocatedMessage(taskUnity, shippingOrder.SHIPPING_ORDER_ID);
                    });
                    return string.Empty;

                }
                catch (Exception e)
                {
                    // A failure while resetting or rolling back is only logged, so the original
                    // exception is the one that propagates.
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception e_rollback)
                    {
                        LogEx.LogDebug(e_rollback.Message);
                    }
                    throw e;
                }
            }
        }
        #endregion
 
        #region 查询相关
        /// <summary>
        /// Returns one ID per matching view row, with no de-duplication.
        /// </summary>
        public List<string> SearchOrderIds(QueryModel search)
        {
            return _crud.GetQueryableByQuery<v_shipping_list>()
                .Where(search, "")
                .Select(x => x.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// The pick-list view can hold several lines per order, hence Distinct before returning the
        /// IDs.
        /// </summary>
        public List<string> SearchPickOrderIds(QueryModel search)
        {
            return _crud.GetQueryableByQuery<v_shipping_pick_list>()
               .Where(search, "")
               .Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
        }
        /// <summary>
        /// Returns the detail rows themselves, filtered by the same dynamic QueryModel mechanism as
        /// the ID searches.
        /// </summary>
        public List<shipping_order_detail> SearchDetails(QueryModel search)
        {
            return _crud.GetQueryableByQuery<shipping_order_detail>().Where(search, "").ToList();
        }
        #endregion

        /// <summary>
        /// True if picking has already taken place on the listed orders: any of their pick lines has
        /// a picked quantity.
        /// </summary>
        public bool IsOrderHasPicked(List<string> orderIds)
        {
            // An empty list matches no row, so the result is false.
            return _crud.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.PICKED_QTY > 0, true).Any();
        }

        /// <summary>
        /// Yields one ID per wave_detail row of the wave, without removing duplicates; an unknown
        /// wave gives an empty list.
        /// </summary>
        public List<string> GetOrderIdsByWave(string waveId)
        {
            var orderIds = _crud.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == waveId, false);
            return orderIds.Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// Bundles a step number with the status codes it concerns, a flag saying whether it should
        /// run, and the outbound and order processors that carry it out.
        /// </summary>
        private class ShippingStepProcessorInfo
        {
            public int Step { get; set; }
            public List<int> Status { get; set; }
            public bool IsNeedProcess { get; set; }
            public OutboundProcessor Processor { get; set; }
            public IOrderProcessor OrderProcessor { get; set; }
        }


        #endregion
    }
}
