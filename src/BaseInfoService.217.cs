/*
 * Reads and confirms outbound picks for shipping containers and license plates (LPNs).
 * SearchShippingContainerGroupSkuAndLpn takes a container's pick lines, attaches each pick's LPN
 * from shipping_pick_detail, and merges them into one row per SKU and LPN with summed quantities.
 * PickConfimByLpns finds the new picks on the given LPNs and locks their order lines. It then runs
 * PickProcessor once per shipping order inside a single database transaction, and after commit
 * starts a background task that refreshes wave status. UpdateWave refreshes wave status once for
 * each distinct wave among the given orders.
 */
using SCM.WMS7.DTO;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.WebUI;
using System.Data;
using SCM.Contract.Common.IService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Model.DBProc;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Handlers;
using SCM.WMS7.Service.Handlers.SkuTraces;
using SCM.WMS7.DTO.Other;
using XSystem.Security.Cryptography;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Tools;
using Minio.DataModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.UoW;
using DBDataFlow;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Remote;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Resource;
using SCM.WMS7.Service.BackgroundHandler;
using SCM.WMS7.DTO.Dapper.Entity;
using Quantum.Framework.Extension.WorkContext;
using FluentFTP;
using SCM.WMS7.DTO.Dapper.QueryModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<ShippingContainerGroupSkuAndLpnInfo> SearchShippingContainerGroupSkuAndLpn(string shippingContainerId)
        {
            var baseService = this.unity.Resolve<CrudRepositoryBase>();
            var pickList = this.unity.Resolve<IShippingContainerService>().GetDetails(shippingContainerId);
            var pickIds = pickList.Select(n => n.PICK_ID).ToList();
            var pickQuery = baseService.GetQueryableByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), false);
            // Only the pick id and LPN are projected and loaded once, so the loop below matches in
            // memory instead of querying per pick.
            var lpns = pickQuery.Select(n => new { n.PICK_ID, n.LPN_ID }).ToList();
            List<ShippingContainerGroupSkuAndLpnInfo> result = new List<ShippingContainerGroupSkuAndLpnInfo>();
            // A container with no detail lines returns an empty list.
            if (pickList.Count > 0)
            {
                foreach (var item in pickList)
                {
                    var LpnId = string.Empty;
                    // Only the first matching row is used, so a pick with several LPN rows
                    // contributes one LPN. Picks without a row or with an empty LPN keep an empty
                    // string and therefore merge together.
                    var newm = lpns.FirstOrDefault(n => n.PICK_ID == item.PICK_ID);
                    if (newm != null && !string.IsNullOrEmpty(newm.LPN_ID))
                    {
                        LpnId = newm.LPN_ID;
                    }
                    result.Add(new ShippingContainerGroupSkuAndLpnInfo()
                    {
                        ShippingContainerId = item.SHIPPING_CONTAINER_ID,
                        OwnerId = item.OWNER_ID,
                        SkuId = item.SKU_ID,
                        SkuName = item.SKU_NAME,
                        PackId = item.PACK_ID,
                        PackQty = 1,
                        ScontainerQty = item.SCONTAINER_QTY.GetValueOrDefault(),
                        ReviewQty = item.REVIEW_QTY.GetValueOrDefault(),
                        LpnId = LpnId
                    });
                }
                // For example, SKU A on LPN L1 with container quantities 2 and 3, plus SKU A with
                // no LPN and quantity 4, gives two rows: (A, L1) with 5 and (A, empty) with 4. The
                // other fields are copied from the group's first row.
                var list = result.GroupBy(n => new { n.SkuId, n.LpnId }).ToList();
                result = new List<ShippingContainerGroupSkuAndLpnInfo>();
                foreach (var item in list)
                {
                    var x = item.First();
                    result.Add(new ShippingContainerGroupSkuAndLpnInfo()
                    {
                        ShippingContainerId = x.ShippingContainerId,
                        OwnerId = x.OwnerId,
                        SkuId = x.SkuId,
                        SkuName = x.SkuName,
                        PackId = x.PackId,
                        PackQty = x.PackQty,
                        LpnId = x.LpnId,
                        ScontainerQty = item.Sum(n => n.ScontainerQty),
                        ReviewQty = item.Sum(n => n.ReviewQty),
                    });
                }
            }
            return result;
        }

        public void PickConfimByLpns(List<string> lpnIds, Common.Processor.IValidation validation = null, ShippingOrderOptions options = null) 
        {
            var shippingService = this.unity.Resolve<IShippingService>();
            // Only picks whose LPN is in the list and whose order status is New are confirmed.
            var picks = shippingService.SearchPickDetails(CommonMethod.BuildSearchParameters(9999,
                    new ConditionItem[] {
                         new ConditionItem() { Field = "LPN_ID", Method = QueryMethod.In, Value =  lpnIds},
                         new ConditionItem() { Field = "ORDER_STATUS_SC", Value =  OrderStatus.New}
            }));
            // When no picks match, nothing is validated, locked or written.
            if (picks.Count > 0) {
                if (validation!=null)
                {
                    // Validation sees the whole pick set before any lock or transaction is taken.
                    validation.Valid(picks);
                }
                var groupPicks = from n in picks
                                 group n by n.SHIPPING_ORDER_ID;
                // The lock keys are the distinct order and line pairs. ORDER_LINE_ID.Value throws
                // if a matched pick has no line id.
                var actions = picks.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }).Select(n => new OrderDetailAction() { OrderId = n.Key.SHIPPING_ORDER_ID, LineId = n.Key.ORDER_LINE_ID.Value })
                                                              .ToList();
                using (var urh = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", actions))
                {
                    // The warehouse id is set on the lock manager before Lock is called.
                    urh.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(this.unity));
                    urh.Lock();
                    var processor = this.unity.Resolve<PickProcessor>();
                    var itemData = this.unity.Resolve<ShippingOrderRelatedData>();
                    // The transaction starts after the lock is held, so all orders in this call
                    // commit or roll back together.
                    var transation = _unitofWork.DataContext.Database.BeginTransaction();
                    var orders = new List<shipping_order>();
                    // The same processor and related-data object are reused for every order, so
                    // options are set once and each order is registered before processing.
                    processor.SetOptions(options);
                    try
                    {
                        foreach (var group in groupPicks)
                        {
                            itemData.Register(group.Key);
                            processor.SetRelatedData(itemData);
                            processor.SetProcessData(group.ToList());
                            // Execute runs on the picks of one shipping order at a time, with the
                            // group key as the order id.
                            processor.Exceute(group.Key);
                            orders.Add(processor.Order);
                        }
                        // The wave refresh task is created only after a successful commit.
                        transation.Commit();
                        // The task context is captured here and applied inside the new task. A
                        // child container built from the warehouse config supplies the services
                        // the task resolves.
                        var task = new Quantum.FrameWorkCore.CommonModels.TaskContext();
                        var wh = this.unity.Resolve<WHConfigQueryDTO>();
                        new ScopedTask(() =>
                        {
                            task.SetTaskContext();
                            using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var workContext = childScope.WorkContext as IWmsWorkContext;
                                var commonMethod = workContext.Resolve<OutboundCommonMethod>();
                                try
                                {
                                    // Only the first pick's shipping order is passed. Any
                                    // exception is caught and dropped, so a failed wave refresh
                                    // never reaches the caller.
                                    commonMethod.UpdateWaveStatus(picks.First().SHIPPING_ORDER_ID, null, null, workContext, true);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }).Start();
                    }
                    catch (Exception ex)
                    {
                        // Every order's changes in this call are undone before the exception is
                        // rethrown.
                        transation.Rollback();
                        throw ex;
                    }
                    finally
                    {
                        // The transaction is disposed on every path, including after commit.
                        if (transation != null) transation.Dispose();
                    }
                }

            }
        }
        private void UpdateWave(List<shipping_order> orders)
        {
            // Orders without a wave id are skipped, and each wave is refreshed once using the
            // first order found in it.
            var waveGroups = from n in orders
                             where !string.IsNullOrEmpty(n.WAVE_ID)
                             group n by n.WAVE_ID;
            if (waveGroups.Count() > 0)
            {
                var outboundCommonMethod = this.unity.Resolve<OutboundCommonMethod>();
                foreach (var group in waveGroups)
                {
                    // The container itself is passed as the context here, whereas the background
                    // task in PickConfimByLpns passes its child work context.
                    outboundCommonMethod.UpdateWaveStatus(group.First().SHIPPING_ORDER_ID, null, null, unity , true);
                }
            }
        }


    }
}
