/*
 * Adds two picking operations to the partial BaseInfoService. PickByLPN passes a pallet pick on to
 * PickAndShip. WavePickByToLpn works on the allocated pick details of a wave or an order list. It
 * can narrow them by location, target pallet and SKU barcode, then spreads a requested quantity
 * over order lines through PickProcessor and updates and commits each order inside one outer
 * database transaction. Afterwards it may attach the picked details to a shipping container and
 * refreshes wave status on a background scoped task; failures come back as a WebApiResult with
 * EXEC_RESULT "N".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Autofac;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebAPI.Token;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Factory;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using static SCM.WMS7.Service.Tools.CommonTool;
using SCM.WMS7.DTO.AppService;
using SCM.WMS7.DTO;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WebWork.IService.Result;
using SCM.RoleManage.DTO;
using System.Transactions;
using SCM.WMS7.Service.Tools;
using SCM.Cloud.DTO.Query;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public string PickByLPN(string shippingorderid, string fromloc, string fromlpnid, string tolpnid, string toloc, WHConfigQueryDTO wh,
            string externalid = "", List<string> areaidlist = null)
        {
            // Empty strings and null fill the PickAndShip parameters a pallet pick does not use;
            // the string result is returned unchanged.
            return PickAndShip(true, shippingorderid, fromloc, fromlpnid, "", "", null, "", 
                tolpnid, "", toloc, wh,externalid,"", null, areaidlist);
        }
        
        /// <summary>
        /// 波次拖盘拣货接口
        /// </summary>
        /// <param name="waveid">波次ID</param>
        /// <param name="skuid">商品ID</param>
        /// <param name="tolpnid">拖盘</param>
        /// <param name="shippingContainerId">集货复核区配置</param>
        /// <param name="orderids">订单集合</param>
        /// <param name="fromloc">库位</param>
        /// <param name="suppPickQty">补拆拣货数量</param>
        public WebApiResult WavePickByToLpn(string waveid,List<string> orderids, string fromloc,
            string skuid, string tolpnid,string shippingContainerId,string customerId,decimal suppPickQty)
        {
            // Any text left in errMsg at the end turns the result into EXEC_RESULT "N".
            string errMsg = string.Empty;
            CrudRepositoryBase dbContext = unity.Resolve<CrudRepositoryBase>();
            PickProcessor pickProcessor = unity.Resolve<PickProcessor>();
            ShippingContainerService shippingContainerService = unity.Resolve<ShippingContainerService>();
            // easyOption's DataContext carries the outer transaction opened below, and its Commit
            // and Reset are called per order and on failure.
            UnitOfWork<scmwmsContext> easyOption = unity.Resolve<UnitOfWork<scmwmsContext>>();

            List<wave_detail> Waves;
            // Without a waveid, orderids must come from the caller and be non-null, because it is
            // used for Count and Contains below.
            if (!string.IsNullOrEmpty(waveid))
            {
                Waves = dbContext.GetByQuery<wave_detail>(w => w.WAVE_ID == waveid, true);
                // When no orders are given, the orders listed in the wave's detail rows become the
                // set to pick.
                if (orderids == null || !orderids.Any())
                {
                    orderids = Waves.Select(s => s.SHIPPING_ORDER_ID).ToList();
                }
            }
            // With a shipping container, every order must resolve to exactly one distinct
            // customer; for example customers A and A pass, while A and B raise
            // WebApiService_000110.
            if (!string.IsNullOrEmpty(shippingContainerId))
            {
                var customerIds = unity.Resolve<IShippingService>().GetShippingTradePartnerQueryByParam(CommonMethod.BuildSearchParameters(orderids.Count, new ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.IN,
                    Value = orderids
                })).Select(n => n.CUSTOMER_ID).Distinct();
                if (customerIds.Count() != 1)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000110"));    //订单客户不一致，无法复核
                }
                else
                {
                    // An empty customerId is filled from the orders, while a supplied one must
                    // equal it or WebApiService_000111 is raised.
                    if (string.IsNullOrEmpty(customerId))
                    {
                        customerId = customerIds.First();
                    }
                    else
                    {
                        if (customerId != customerIds.First())
                        {
                            throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000111"));
                        }
                    }
                }
            }
            WHConfigQueryDTO wh = unity.Resolve<WHConfigQueryDTO>();

            Expression<Func<shipping_pick_detail, bool>> expwhere = null;
            // Each optional filter is appended to expwhere; when both filters are empty it stays
            // null and the query below falls back to q => true.
            if (!string.IsNullOrEmpty(fromloc))
            {
                expwhere = CommonMethod.ScreenListWhere(expwhere, 
                    new List<object[]>() { new object[] { "LOC", fromloc } }, true, false);
            }

            if (!string.IsNullOrEmpty(tolpnid))
            {
                expwhere = CommonMethod.ScreenListWhere(expwhere,
                    new List<object[]>() { new object[] { "TO_LPN_ID", tolpnid } }, true, false);
            }

            // The order filter runs in the database query, while the compiled expwhere is applied
            // in memory to the loaded rows.
            var pick_details = dbContext.GetQueryableByQuery<shipping_pick_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID), false)
                .Where(expwhere?.Compile() ?? (q => true))?.ToList();

            List<shipping_pick_detail> details = new List<shipping_pick_detail>();
                // Keeps rows with a positive allocation that are not closed or cancelled, sorted
                // by ascending allocated quantity so smaller allocations are used first.
                details = pick_details.Where(w => w.ALLOCATED_QTY > 0 && 
                w.ORDER_STATUS_SC != SCM.WMS7.DTO.Enum.CommonStatus.Closed &&
                w.ORDER_STATUS_SC != SCM.WMS7.DTO.Enum.CommonStatus.Cancelled)
                    .OrderBy(o => o.ALLOCATED_QTY).ToList();
            // skuid is resolved through CommonMethod.GetSkuIDBySkuBarcode, using the first
            // detail's SKU_OWNER_ID, or its OWNER_ID when that is empty.
            if (!string.IsNullOrEmpty(skuid) && details.Any())
            {
                string ownerid = !string.IsNullOrEmpty(details.First().SKU_OWNER_ID) ? details.First().SKU_OWNER_ID : details.First().OWNER_ID;
                List<string> skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuid, wh);
                details = details.Where(w => skuids.Contains(w.SKU_ID)).ToList();
            }
            if (details.Any())
            {
                // A positive request above the total allocation returns "N" before anything
                // changes; zero means pick everything, for example allocations 3 and 5 give 8.
                if (suppPickQty > 0 && details.Sum(s=>s.ALLOCATED_QTY) < suppPickQty)
                {
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000103") };
                }
                else if (suppPickQty == 0)
                {
                    suppPickQty = details.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                }

                // The per-order Commit(true) calls happen while this transaction is open;
                // ts.Commit finishes it and the catch block rolls it back.
                var ts = easyOption.DataContext.Database.BeginTransaction();

                var grpOrder = details.GroupBy(g => g.SHIPPING_ORDER_ID);
                try
                {
                    List<shipping_pick_detail> allDetail = new List<shipping_pick_detail>();
                    foreach (var orderitem in grpOrder)
                    {
                        // All pick details of the order are loaded again and handed to the
                        // processor as its working set.
                        var pick_details1 = dbContext.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == orderitem.Key, true);

                        // Each distinct order line of the order is processed once.
                        var pick_detailsGrp = orderitem.Select(s => new ds<string, decimal?>(s.SHIPPING_ORDER_ID, s.ORDER_LINE_ID)).Distinct().ToList();

                        decimal actualPickQty = 0;
                        //将拣货数量均摊到所有商品明细上
                        foreach (var item in pick_detailsGrp)
                        {
                            pickProcessor.SetProcessData(item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.Value, pick_details1, false, true, true, true, true, false);
                            var pickDetails = details.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.ORDER_LINE_ID).ToList();

                            // When a line's allocation is below the remaining quantity, no
                            // per-detail quantities are set and the line's full allocation is
                            // deducted from what remains.
                            if (pickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault() < suppPickQty) //所有的数量不满足suppPickQty
                            {
                                suppPickQty = CommonMethod.GetDecReduce(suppPickQty, pickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault());
                            }
                            else
                            {
                                Dictionary<shipping_pick_detail, decimal> pickdetailsa = new Dictionary<shipping_pick_detail, decimal>();

                                // Hands out the remaining quantity in order; with 4 remaining and
                                // allocations 3 and 5, the first detail gets 3 and the second gets
                                // 1, leaving 0.
                                foreach (var pickdetail in pickDetails)
                                {
                                    decimal qty = pickdetail.ALLOCATED_QTY.GetValueOrDefault();
                                    if (qty > suppPickQty)
                                    {
                                        qty = suppPickQty;
                                        suppPickQty = 0;
                                    }
                                    else //拣货数量大于已分配数量时
                                    {
                                        suppPickQty = CommonMethod.GetDecReduce(suppPickQty, qty);
                                    }
                                    pickdetailsa.Add(pickdetail, qty);
                                }
                                pickProcessor.SetPickDetails(pickdetailsa);
                                pickDetails = pickdetailsa.Keys.Select(s => s).ToList();
                            }
                            pickProcessor.ManualExceute(pickDetails);
                            // actualPickQty accumulates what the processor reports as picked, not
                            // the requested quantity, and is used for the order update below.
                            actualPickQty += pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).Value;
                            allDetail.AddRange(pickProcessor.PickDetails);
                            // Ending here stops only this order's line loop; later orders are
                            // still visited with the remaining quantity at zero.
                            if (suppPickQty == 0)
                            {
                                break;
                            }
                        }

                        // These run once per order after its lines: order quantity update, SQL
                        // execution, detail and order status updates, commit, then the message to
                        // OMS.
                        pickProcessor.UpdateOrderInfo(actualPickQty);
                        pickProcessor.ExecSql();
                        //更新订单状态

                        pickProcessor.UpdateDetailsStatus();

                        pickProcessor.UpdateOrderStatus();

                        easyOption.Commit(true);
                        pickProcessor.SendMessageToOMS();
                    }
                    // Picked details are attached to the container only when a container was given
                    // and something was picked.
                    if (!string.IsNullOrEmpty(shippingContainerId) && allDetail.Any())
                    {
                        shippingContainerService.SetData(shippingContainerId, customerId);
                        shippingContainerService.Attached(allDetail);
                    }
                    ts.Commit();

                    // The TaskContext is created on the calling thread and applied inside the
                    // scoped task before the child container is built.
                    TaskContext task = new TaskContext();
                    new ScopedTask(() =>
                    {
                        task.SetTaskContext();

                        using (var ns = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var ctx = ns.WorkContext as Quantum.Framework.IWmsWorkContext;
                            var dbContext1 = ctx.Resolve<CrudRepositoryBase>();
                            OutboundCommonMethod outboundCommonMethod = ctx.Resolve<OutboundCommonMethod>();
                            try
                            {
                                // With a waveid, only that wave is refreshed; otherwise the waves
                                // holding the processed orders are looked up and each distinct one
                                // is refreshed.
                                if (!string.IsNullOrEmpty(waveid))
                                {
                                    outboundCommonMethod.UpdateWaveStatus(null, waveid, null, ctx);
                                }
                                else
                                {
                                    List<string> temporderids = grpOrder.Select(s => s.Key).ToList();
                                    List<string> tempwaveids = dbContext1.GetQueryableByQuery<wave_detail>(w => temporderids.Contains(w.SHIPPING_ORDER_ID), false).Select(s => s.WAVE_ID).ToList().Distinct().ToList();
                                    foreach (var item in tempwaveids)
                                    {
                                        outboundCommonMethod.UpdateWaveStatus(null, item, null, ctx);
                                    } 
                                }
                            }
                            catch (Exception ex3)
                            {
                                // Errors in the background refresh are only logged and do not
                                // affect the result, which by then has already been decided.
                                LogEx.LogDebug(ex3.Message);
                            }
                        }
                    }).Start();
                }
                catch (Exception ex)
                {
                    // The failure text is the WebApiService_000108 resource followed by the
                    // exception message.
                    errMsg += Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000108:") + ex.Message;

                    try
                    {
                        // Reset and rollback are attempted together, and an error from either is
                        // logged only, so the original failure text is still returned.
                        easyOption.Reset();
                        ts.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                }
                finally
                {
                    // The transaction is disposed on every path once it has been opened.
                    ts.Dispose();
                }
            }
            else
            {
                // No allocated details matched the orders and filters.
                errMsg = Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000109");  //该拖盘下无相关明细
            }

            if (!string.IsNullOrEmpty(errMsg))
            {
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = errMsg };
            }
            return new WebApiResult() { EXEC_RESULT = "Y" };
        }
    }
}
