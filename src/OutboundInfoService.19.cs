/*
 * Allocates stock for a batch of shipping orders, customer by customer within each wave, and
 * returns one SyncResult per allocated line plus any failures. All order, detail, kit and stock-up
 * data is loaded once up front inside a child container built for the warehouse, and the resolved
 * processor, unit of work and wrapper are shared by every allocation in the batch. Each order is
 * passed through order interception before its customer group is allocated. Every line, or every
 * location group of a kit's main picks, then allocates in its own database transaction, so one
 * failure rolls back only that allocation.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.Http;
using AutoMapper;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Extension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Extentions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Message.MessageProvider.RabbitMq;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Attributes;
using SCM.API.PDA.Common;
using SCM.API.PDA.DTO;
using SCM.API.PDA.DTO.PDA;
using SCM.CommonMethodService.Oss;
using SCM.Contract.OutbWarehouse.DTO;
using SCM.Contract.OutbWarehouse.DTO.Mobile;
using SCM.Contract.OutbWarehouse.DTO.OldDTO;
using SCM.Contract.OutbWarehouse.UI;
using SCM.Contract.RoleManage.Interface;
using SCM.Contract.WMS7.DTO.Domain;
using SCM.Contract.WMS7.DTO.ExpandDTO;
using SCM.Contract.WMS7.DTO.FormDTO;
using SCM.Contract.WMS7.DTO.FormDTO.BOM;
using SCM.Contract.WMS7.DTO.FormDTO.DTO;
using SCM.Contract.WMS7.DTO.FormDTO.LPN;
using SCM.Contract.WMS7.DTO.FormDTO.Outbound;
using SCM.Contract.WMS7.DTO.FormDTO.WaveDistribution;
using SCM.Contract.WMS7.DTO.FormDTO.Warehouse;
using SCM.Contract.WMS7.DTO.ServiceRuleDTO;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.WMS7.IService.ReceivedWare;
using SCM.Contract.WMS7.IService.WaveDistribution;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.Mapping.Profile.Warehouse;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Exten;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Utils;
using SCM.WMS7.DTO.WebUI.Monitor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Allocate;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extend;
using SCM.WMS7.Service.Common.Monitor;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Execute;
using SCM.WMS7.Service.Common.OrderInterception.HandleData;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Common.Tools.Synchronized.KeyExistsBlockTools;
using SCM.WMS7.Service.Common.Tools.Synchronized.KeySetBlockTools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LPN;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Flow;
using SCM.WMS7.Service.Outbound.HandOff;
using SCM.WMS7.Service.Outbound.Matching;
using SCM.WMS7.Service.Outbound.Provider;
using SCM.WMS7.Service.Outbound.VmiPacking;
using SCM.WMS7.Service.ReceivedWare;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Rule;
using SCM.WMS7.Service.Rule.Extend;
using SCM.WMS7.Service.Rule.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WaveDistribution.Olso;
using SCM.WMS7.Service.WaveDistribution.Provider;
using Quantum.Framework.DynamicWebApi.DynamicProxies;
using Quantum.FrameWorkCore.BaseClass.Core;
using Module = SCM.WMS7.DTO.Enum.Module;

#endregion

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 出库服务
	/// </summary>
	public partial class OutboundInfoService : BaseService, IOutboundInfoService
	{
		/// <summary>
		/// Kit lines that are not the main component size their allocation from the picks already
		/// made for the main component in the same customer group. The main component therefore has
		/// to be allocated earlier in the loop for the scaling to apply.
		/// </summary>
		private List<SyncResult> WaveAllocateByCustomer(List<string> shippingOrderIds, WHConfigQueryDTO wh)
        {
            // Accumulates results across all customer groups. Results already added stay in the
            // list even if a later step aborts the batch through the outer catch.
            var returnSyncResultList = new List<SyncResult>();
            // The user and session are captured here so that the background business log at the
            // end of each allocation can use them.
            var user = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            var whDataBaseType = wh.WH_DATABASE_TYPE;
            LogEx.LogInfo(C.R("按门店自动分配:单线程开始执行"));
            #region
            // Every object resolved from this child container is disposed with it, so all the work
            // below, except the queued background tasks, has to finish inside this block.
            using (var container = UnityTool.GetCreateChildContainer(wh))
            {
                var newWorkContext = (container.WorkContext as IWmsWorkContext);
                var allocateProcessor = newWorkContext.Resolve<AllocateSkuSummaryByCustomerProcessor>();
                var wmsUnitOfWork = newWorkContext.Resolve<WMSUnitOfWork>(); //新建工作单元，写入数据
                var unitOfWorkWrap = newWorkContext.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
                #region 并行顺序不可调整
                var item_Info = newWorkContext.Resolve<CacheOwnerInfo>();
                #endregion
                #region
                var dataPrepare = new OutboundDataPrepare(newWorkContext);
                var outboundFunctionGen = newWorkContext.Resolve<OutboundFunction>();
                var crudRepositoryBase = newWorkContext.Resolve<CrudRepositoryBase>();

                // The interception manager is set to the outbound module and fed by the
                // process-data provider. Later, the provider is loaded with an order's details
                // just before that order is intercepted.
                var orderInterceptionManager = newWorkContext.Resolve<IOrderInterceptionManager>();
                var outboundProcessDataProvide = newWorkContext.Resolve<IOutboundProcessDataProvide>();
                //订单拦截设置
                orderInterceptionManager.Init(Module.Outbound);
                orderInterceptionManager.SetProvide(outboundProcessDataProvide);
                #endregion

                // Any exception that escapes the per-line try below lands in the catch at the end.
                // This includes a failed load, a throwing interception, or a First() call that
                // finds no match. Such an exception stops the rest of the batch.
                try
                {
                    var shippingOrders = new List<shipping_order>();
                    var shippingOrderDetails = new List<shipping_order_detail>();
                    var shippingPickDetails = new List<shipping_pick_detail>();
                    var shippingProcesses = new List<shipping_process>();
                    var ShippingProcessLists = new List<shipping_process_list>();
                    var shippingTdadePartners = new List<shipping_trade_partner>();
                    var shippingTransports = new List<shipping_transport>();
                    var shippingUdfs = new List<shipping_udf>();
                    // Fills the lists passed in by name with orders, processes, partners,
                    // transports, UDFs and details for the given IDs. Nothing loads for the
                    // arguments passed as null.
                    dataPrepare.Init(shippingOrderIds, orders: shippingOrders,
                        orderProcess: shippingProcesses, process: ShippingProcessLists,
                        parters: shippingTdadePartners, transports: shippingTransports,
                        udfs: shippingUdfs, picks: null, detailWithLineIds: null, stockupDetails: null,
                        equipmentDetails: null, lotAttrs: null, details: shippingOrderDetails);
                    LogEx.LogInfo(C.R("按门店自动分配:单线程-初始化数据"));

                    // Keeps only lines with quantity still to allocate that are not closed. For
                    // example, ordered 10, allocated 4, picked 3 and shipped 0 leaves 3, so the
                    // line is kept. A line at 10, 6, 4 and 0 leaves 0 and is dropped.
                    var allShippingOrderDetails = shippingOrderDetails.Where(q => q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY > 0 && q.ORDER_STATUS_SC != CommonStatus.Closed).ToArray();

                    var bomDatas = new List<bom_detail>();
                    var allShippingDetail = new List<v_shipping_detail_list>();
                    var lpnBoms = new List<lpn_bom>();
                    // Collects the distinct kit IDs on the open lines. The BOM rows and the kit
                    // LPNs whose complete-set status is not Uniform are loaded only for these IDs
                    // and used later for kit quantity checks.
                    var bomIds = allShippingOrderDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU))
                        .Select(s => s.BOM_SKU).Distinct().ToList();
                    bomDatas = crudRepositoryBase.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
                    lpnBoms = crudRepositoryBase.GetByQuery<lpn_bom>(q =>
                        bomIds.Contains(q.BOM_ID) && q.COMPLETE_SET_STATUS != CompleteSetStatus.Uniform);

                    // The view rows are matched on both order ID and line ID. Each allocated item
                    // must find its own row at the First() call below, or the whole batch aborts.
                    var ids = allShippingOrderDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var lineIds = allShippingOrderDetails.Select(s => s.LINE_ID).Distinct().ToList();
                    allShippingDetail = crudRepositoryBase.GetByQueryAsync<v_shipping_detail_list>(q =>
                        ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;
                    var stockupDetail = crudRepositoryBase.GetByQueryAsync<shipping_stockup_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID)).Result;

                    // The allocation runs one wave at a time, and one customer at a time within
                    // each wave. The per-customer state below, meaning the processor's total
                    // quantity and the main-component pick record, starts fresh for each customer.
                    foreach (var waveGroup in crudRepositoryBase.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, shippingOrderIds).GroupBy(x => x.WAVE_ID))
                    {
                        foreach (var customerGroup in waveGroup.GroupBy(n => n.CUSTOMER_ID))
                        {
                            var currentOrderIds = customerGroup.Select(x => x.SHIPPING_ORDER_ID);
                            var currentOrderDetails = allShippingOrderDetails.Where(x => currentOrderIds.Contains(x.SHIPPING_ORDER_ID)).ToList();
                            foreach (var detailGroup in currentOrderDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                            {
                                // The provider must hold this order's details before Intercept
                                // runs, because the interception reads them through the provider.
                                outboundProcessDataProvide.SetProcessData(detailGroup.ToList());
                                orderInterceptionManager.Intercept(detailGroup.Key);
                            }
                            
                            // The processor is initialised with all open lines of the customer
                            // group. GetCanAllocateDetails then narrows these down to the lines
                            // that will actually be allocated.
                            allocateProcessor.Init(crudRepositoryBase, currentOrderDetails, null);
                            var allocateData = allocateProcessor.GetCanAllocateDetails(currentOrderDetails.ToArray()).ToList();
                            // Orders the lines by kit when any line carries a BOM_SKU, and by SKU
                            // otherwise, then flattens the groups back into one list.
                            allocateData = GroupDetails(allocateData, allocateData.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)) ? "BOM_SKU" : "SKU_ID").SelectMany(s => s.ToList()).ToList();

                            // Records only the main component's picks for this customer group.
                            // Later components of the same kit and order read from it.
                            var pickDetailRecord = new List<shipping_pick_detail>();
                            // Clears the running total the processor keeps across allocations, so
                            // that quantities from the previous customer group are not carried
                            // over.
                            allocateProcessor.ResetTotalQty();
                            
                            foreach (var item in allocateData)
                            {
                                allocateProcessor.Init(item);
                                var hasBomSku = !string.IsNullOrWhiteSpace(item.BOM_SKU);
                                //查询该SKU的主明细信息
                                var mainBomData = bomDatas.FirstOrDefault(a => a.BOM_ID == item.BOM_SKU && a.IS_MAIN_CONPONENT == "Y");
                                // A line counts as the main component only when the kit has a main
                                // row and that row's component SKU matches this line's SKU.
                                var isBomMainSku = mainBomData != null && mainBomData.COMPONENT_SKU_ID == item.SKU_ID;
                                var currentDetail = allShippingDetail.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.LINE_ID);
                                var mainPickDetails = new List<shipping_pick_detail>();
                                // For a kit with a main component, this finds the picks already
                                // recorded for the main component's line of the same order. It is
                                // empty when the main line has not been allocated yet.
                                if (hasBomSku && mainBomData != null)
                                {
                                    // The line of the same order and kit that holds its main
                                    // component.
                                    var mainOrderDetail = shippingOrderDetails.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.BOM_SKU == item.BOM_SKU && f.SKU_ID == mainBomData.COMPONENT_SKU_ID);
                                    mainPickDetails = pickDetailRecord.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == mainOrderDetail.LINE_ID).ToList();
                                }
                                // The default is a single group built from the item's own LPN,
                                // case and location, with GetDecReduce applied to its order,
                                // allocated, picked and shipped quantities.
                                var groupLpnDatas = new[] { new shipping_pick_detail { LPN_ID = item.LPN_ID, CASE_ID = item.CASE_ID, LOC = item.LOC, ALLOCATED_QTY = Common.CommonMethod.GetDecReduce(item.ORDER_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.SHIPPED_QTY) } }.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });
                                // When main-component picks exist, the line allocates once per
                                // LPN, case and location of those picks instead of once from its
                                // own quantity.
                                if (mainPickDetails.Any())
                                {
                                    groupLpnDatas = mainPickDetails.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC });
                                }
                                foreach (var groupLot in groupLpnDatas)
                                {
                                    //避免重复分配,采用新的明细列表作为分配数源地
                                    decimal bomMainPackQty = groupLot.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                                    // Kit lines go through a quantity check that receives the
                                    // order's lines, the BOM rows, the kit LPNs and the line's
                                    // stock-up rows, and may change the quantity by ref.
                                    if (hasBomSku && bomDatas.Any())
                                    {
                                        if (!isBomMainSku && mainPickDetails.Any())
                                        {
                                            var currentBomData = bomDatas.First(a => a.BOM_ID == item.BOM_SKU && a.COMPONENT_SKU_ID == item.SKU_ID);
                                            // Scales the main component's picked quantity by the
                                            // ratio of BOM quantities. For example, 10 main units
                                            // with main BOM_QTY 2 and component BOM_QTY 3 gives 10
                                            // / 2 * 3 = 15.
                                            bomMainPackQty = (bomMainPackQty / (mainBomData.BOM_QTY) * (currentBomData.BOM_QTY));
                                        }
                                        // 拆组不影响下游
                                        CheckMathCaseAllocate(item, currentDetail, bomDatas, lpnBoms, shippingOrderDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList(), groupLot.First(), stockupDetail.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID).ToList(), ref bomMainPackQty);
                                    }
                                    // Collected during the allocation and written in the
                                    // background after the transaction, whether it succeeded or
                                    // failed.
                                    var dicLogBusinessList = new Dictionary<string, List<string>>();
                                    string busID = string.Format("{0}-{1}", item.SHIPPING_ORDER_ID, item.LINE_ID);

                                    using (var transaction = wmsUnitOfWork.DataContext.Database.BeginTransaction())
                                    {
                                        try
                                        {
                                            // Pushes anything pending in the unit of work into the
                                            // transaction that has just started, before the
                                            // allocation adds its own changes.
                                            wmsUnitOfWork.Commit();
                                            // Commits through the wrapper stay blocked while the
                                            // allocation and the recalculation run. They are
                                            // re-enabled only once both have completed without
                                            // error.
                                            unitOfWorkWrap.ProhibitCommit();
                                            outboundFunctionGen.SetIsWaveOperator(isWave);
                                            LogEx.LogInfo(C.R($"按门店自动分配:单线程-订单{busID}开始分配"));
                                            List<shipping_pick_detail> allocatePickRecord = null;
                                            // Writes the allocation for this item and quantity,
                                            // adds entries to the business-log dictionary and
                                            // returns the pick rows it created.
                                            outboundFunctionGen.ExecuteAllocateInfo(newWorkContext, wmsUnitOfWork,
                                             dicLogBusinessList, item, user.UserID, whDataBaseType,
                                             out allocatePickRecord, unitOfWorkWrap, bomMainPackQty, currentDetail);

                                            LogEx.LogInfo(C.R($"按门店自动分配:单线程-订单{busID}分配完成"));
                                            // Updates the processor's running allocation data for
                                            // this item while commits are still blocked, so that
                                            // the update is part of the same transaction.
                                            allocateProcessor.ReCalcAllocateData(newWorkContext, unitOfWorkWrap, item);
                                            unitOfWorkWrap.ResetCommit();
                                            // Re-enables commits, then moves the wrapper's changes
                                            // into the unit of work so the commit below writes
                                            // them within this transaction.
                                            unitOfWorkWrap.OnlyCommitToUnitOfWork();
                                            // Only the main component's picks are recorded, and
                                            // its kit information updated, so that the other
                                            // components of the kit can be sized from them.
                                            if (isBomMainSku && allocatePickRecord != null && allocatePickRecord.Any())
                                            {
                                                pickDetailRecord.AddRange(allocatePickRecord);
                                                UpdateAllocateBomInfo(item, bomDatas, false, allocatePickRecord, crudRepositoryBase);
                                            }
                                            wmsUnitOfWork.Commit();
                                            transaction.Commit();
                                            // The success result is added only after the
                                            // transaction commits. A failure while sending the
                                            // message or starting the log after this point is
                                            // only logged, so the line keeps its single result.
                                            returnSyncResultList.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                                            try
                                            {
                                            LogEx.LogInfo(C.R($"按门店自动分配:单线程-订单{busID}分配消息发送"));


                                                SendOrderDetailAllocatedMessage(newWorkContext, item.WH_ID, item.SHIPPING_ORDER_ID, item.LINE_ID.ToString());

                                            LogEx.LogInfo(C.R($"按门店自动分配:单线程-订单{busID}分配日志写入"));
                                            // The business log is written on a separate task using
                                            // the captured user, session and warehouse rather than
                                            // the current context.
                                            ScopedTask.Run((taskUnity) =>
                                            {
                                                UpdateBusinessLog(item, busID, user, userSessionId, wh);
                                            });
                                            }
                                            catch (Exception postEx)
                                            {
                                                LogEx.LogError(postEx);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // Clears both pending change sets before rolling back.
                                            // A failure during this cleanup is only debug-logged,
                                            // so the failure result below is still recorded.
                                            try
                                            {
                                                unitOfWorkWrap.Reset();
                                                wmsUnitOfWork.Reset();
                                                transaction.Rollback();
                                            }
                                            catch (Exception moreEx)
                                            {
                                                LogEx.LogDebug(moreEx.Message);
                                            }
                                            // Restores the processor's running quantity for this
                                            // item to its value before the allocation, so that
                                            // later lines are not reduced by an allocation that
                                            // was rolled back.
                                            allocateProcessor.ResetBeforeAllocateQty(item);
                                            // Runs outside the rolled-back transaction, after both
                                            // reset calls.
                                            wmsUnitOfWork.Commit();
                                            LogEx.LogInfo(C.R($"按门店自动分配:单线程-订单{busID}分配失败【{ex.Message}|{ex.InnerException}】"));
                                            // The error message combines the order ID, the line
                                            // ID, a localised label and the exception message.
                                            // LOG_ID carries the busID key.
                                            returnSyncResultList.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", LOG_ID = busID, ERROR_MSG = string.Format("{0},{1}," + C.R("OutboundInfoService_000081") + ":{2}", item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(), ex.Message.ToString()) });
                                            LogEx.LogError(ex);
                                        }

                                    }
                                    #region
                                    // Queued after the transaction ends on both paths. It reads
                                    // the login user and session inside the task, not the values
                                    // captured at the start of the method.
                                    MultiTaskFactory.RunTask(() =>
                                    {
                                        Common.CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                                    });
                                    #endregion
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A batch-level failure adds one result with an empty warehouse and line, and
                    // the whole ID list in DATA_ID, next to any per-line results already
                    // collected.
                    returnSyncResultList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrderIds.Plain(), DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo($"分配错误：{shippingOrderIds.Plain()}，{ex.Message}");
                    LogEx.LogError(ex);
                }
            }
            #endregion
            // The returned list can mix successes, per-line failures and one batch-level failure.
            // It is empty when no line had quantity left to allocate.
            return returnSyncResultList;
        }
	}
}
