/*
 * Runs manual stock-up for a batch of requested order lines and reports failure as a message
 * string instead of throwing. Orders, lines, waves and templates are loaded in bulk first. Each
 * order is then locked, checked and expanded into stock-up detail rows that raise line and order
 * quantities before the rows are inserted and assigned as tasks. Wave totals are recomputed next,
 * and all of this shares one database transaction. After commit, wave status is refreshed on a
 * background task, and pick tasks are created when the caller asks for them.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.InventoryQuery.Provide;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tools;
using Dapper;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Outbound.Provide;
using SCM.Contract.WMS7.CustomerOrder.Request;
using SCM.WMS7.Service.Inventory.Provide;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 批量手工备货
        /// <summary>
        /// Returns string.Empty on success. Every error assignment is followed by a throw, and the
        /// catch replaces the text with the exception message, so a non-empty result always means
        /// the whole batch was rolled back. When options is null, no pick task is created.
        /// </summary>
        public string BatchManualStockUp(List<ShippingStockupDetailQueryDTO> shippingstocklist, ShippingOrderOptions options = null)
        {
            var errorMessage = string.Empty;
            var loginUser = UserContext.GetLoginUser();
            var userSessionid = UserContext.GetUserSessionID();
            var unity = UnityTool.GetUnityContainer();
            var ownerRepo = unity.Resolve<CrudRepository<owner>>();
            var skuReplenishmentRepo = unity.Resolve<CrudRepository<sku_replenishment>>();
            var locationRepo = unity.Resolve<CrudRepository<location>>();
            var orderRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var repTemplateRepo = unity.Resolve<CrudRepository<replenishment_template>>();
            var orderDetailRepo = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var stockupDetailRepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var repository = unity.Resolve<WMSCrudRepository>();
            var commMethod = unity.Resolve<OutboundCommonMethod>();
            var func = unity.Resolve<OutboundFunction>();
            var interceptionManager = unity.Resolve<IOrderInterceptionManager>();
            var processProvide = unity.Resolve<IOutboundProcessDataProvide>();
            // processProvide is one shared object: each order later overwrites its process data
            // just before Intercept, so the provider must be set here before the loop starts.
            interceptionManager.Init(DTO.Enum.Module.ShippingOrder);
            interceptionManager.SetProvide(processProvide);
            // The lookups form a chain: order ids lead to wave ids, then wave template ids, then
            // replenishment template ids, with RemoveNull dropping missing links. Details are
            // filtered on order ids and line ids separately, so they can include pairs that were
            // never requested; the per-order filters below narrow them to the exact pair.
            var orderIds = shippingstocklist.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var orders = repository.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            var orderLineIds = shippingstocklist.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
            var details = repository.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && orderLineIds.Contains(n.LINE_ID));
            var waveIds = orders.Select(n => n.WAVE_ID).Distinct().RemoveNull().ToList();
            var waves = repository.GetByQuery<wave>(n => waveIds.Contains(n.WAVE_ID));
            var waveTemplateIds = waves.Select(n => n.WAVE_TEMPLATE_ID).Distinct().RemoveNull().ToList();
            var waveTemplates = repository.GetByQuery<wave_template>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
            var replenishmengTemplateIds = waveTemplates.Select(n => n.REPLENISHMENT_TEMPLATE_ID).Distinct().RemoveNull().ToList();
            var allReplenishmentTemplates = repository.GetByQuery<replenishment_template>(n => replenishmengTemplateIds.Contains(n.REPLENISHMENT_TEMPLATE_ID));
            // The default template is the first one flagged IS_ORDER_REP_DEFAULT = "Y", or null
            // when none is flagged. It is used for any order whose wave chain yields no template.
            var repTemplate = repTemplateRepo.GetByQuery(s => s.IS_ORDER_REP_DEFAULT == "Y").FirstOrDefault();
            // arrangedStockupDetail collects rows from every order for pick-task creation after
            // commit. stockupDetails is rebuilt for each order and inserted per order.
            List<shipping_stockup_detail> arrangedStockupDetail = new List<shipping_stockup_detail>();
            List<shipping_stockup_detail> stockupDetails = null;
            // Set only after transaction.Commit succeeds. It gates CreatePickTask, so pick tasks
            // are never built from rolled-back rows.
            var isCommitted = false;
            var unitOfWork = unity.Resolve<WMSUnitOfWork>();
            // Every order in the batch runs inside this one transaction, and the catch rolls it
            // back for an exception raised by any order.
            using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The shared exceedStockupPres field is cleared once here, before the order
                    // loop, not for each order.
                    exceedStockupPres = null;
                    wave wave = null;
                    replenishment_template replenishmentTemplate = null;
                    string waveId = string.Empty;
                    foreach (var orderDetails in shippingstocklist.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        stockupDetails = new List<shipping_stockup_detail>();
                        var shippingOrderId = orderDetails.Key;
                        // The lock is keyed by "ManualStockup" plus the order id and retries once.
                        // It is released when the using block ends, which is after this order's
                        // unitOfWork.Commit but before the replenishment step below.
                        using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DTO.Enum.OrderOperationDesc>("ManualStockup", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                            lockManager.Lock();
                            // The order comes from the bulk-loaded list. An id with no matching
                            // order raises VAS_000007 and aborts the whole batch.
                            var order = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId);
                            if (order == null)
                            {
                                errorMessage = C.R("VAS_000007");
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(errorMessage);
                            }
                            wave = null;
                            replenishmentTemplate = null;
                            // Resolves the wave, then its wave template, then that template's
                            // replenishment template. A missing link at any step leaves
                            // replenishmentTemplate null.
                            waveId = order.WAVE_ID;
                            if (!string.IsNullOrEmpty(waveId))
                            {
                                wave = waves.FirstOrDefault(n => n.WAVE_ID == waveId);
                                if (wave != null && !string.IsNullOrEmpty(wave.WAVE_TEMPLATE_ID))
                                {
                                    var waveTemplate = waveTemplates.FirstOrDefault(n => n.WAVE_TEMPLATE_ID == wave.WAVE_TEMPLATE_ID);
                                    if (waveTemplate != null && !string.IsNullOrEmpty(waveTemplate.REPLENISHMENT_TEMPLATE_ID))
                                    {
                                        replenishmentTemplate = allReplenishmentTemplates.FirstOrDefault(s => s.REPLENISHMENT_TEMPLATE_ID == waveTemplate.REPLENISHMENT_TEMPLATE_ID);
                                    }
                                }
                            }
                            // replenishmentTemplate and wave are declared outside the order loop
                            // and reset for each order, so an order with no wave or no wave
                            // template falls back to the default template.
                            if (replenishmentTemplate == null)
                            {
                                replenishmentTemplate = repTemplate;
                            }
                            // Captured before any change so the process update later can record
                            // the move from the old status to the new one.
                            var oldStatus = order.ORDER_STATUS_SC;
                            // Both the status code (Cancelled or Closed) and the separate
                            // IS_CANCEL flag are checked. Each message is prefixed with the order
                            // id.
                            if (order.ORDER_STATUS_SC.Equals(DTO.Enum.CommonStatus.Cancelled) || order.ORDER_STATUS_SC.Equals(DTO.Enum.CommonStatus.Closed))
                            {
                                errorMessage = string.Format("{0},{1}", order.SHIPPING_ORDER_ID, C.R("订单为[取消]或[关闭]状态,不能备货"));
                                throw new BusinessException(errorMessage);
                            }
                            if (order.IS_CANCEL == "Y")
                            {
                                errorMessage = string.Format("{0},{1}", order.SHIPPING_ORDER_ID, C.R("订单已取消,不能备货"));
                                throw new BusinessException(errorMessage);
                            }
                            var lineIds = orderDetails.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToArray();
                            List<shipping_order_detail> dspDtls = details.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID)).ToList();
                            // Interception runs only when at least one requested line exists for
                            // this order; those lines are handed to the provider first.
                            if (dspDtls.Count > 0)
                            {
                                processProvide.SetProcessData(dspDtls);
                                interceptionManager.Intercept(shippingOrderId);
                            }

                            func.CheckShippingOrderStatus(unity, order.SHIPPING_ORDER_ID, DTO.Enum.OrderOptionStep.Stockup, false);

                            // Each request group is for one order line, so several request rows
                            // for the same line become one expansion call.
                            foreach (var groupDetail in orderDetails.GroupBy(n => n.ORDER_LINE_ID))
                            {
                                shipping_order_detail detail = details.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LINE_ID == groupDetail.Key);

                                // The target is the line's ORDER_QTY. For example, with ORDER_QTY
                                // 10 and STOCKUP_QTY 10 the line is rejected as already stocked
                                // up. With PICKED_QTY 6 and SHIPPED_QTY 4 it is rejected because
                                // picked plus shipped already reaches 10. A null on either side
                                // makes a lifted comparison false, so that check passes.
                                decimal? stockupQty = detail.ORDER_QTY;
                                commMethod.CheckOrderExceedDeliver(unity, detail.OWNER_ID,
                                    detail.ORDER_QTY.GetDecValue(), decimal.Zero, null, null, detail);
                                decimal? hasStockupQty = detail.STOCKUP_QTY;
                                if (hasStockupQty >= stockupQty)
                                {
                                    errorMessage = string.Format("{0},{1}", order.SHIPPING_ORDER_ID, C.R("OutboundInfoService_000126_1"));
                                    throw new BusinessException(errorMessage);
                                }

                                var checkQty = detail.PICKED_QTY + detail.SHIPPED_QTY;
                                if (checkQty >= stockupQty)
                                {
                                    errorMessage = string.Format("{0},{1}", order.SHIPPING_ORDER_ID, C.R("OutboundInfoService_000126_2"));
                                    throw new BusinessException(errorMessage);
                                }

                                // Setting SYS-10024 is read once per line and passed only to
                                // GenerateManualStockups.
                                var workSetting = CacheMethod.GetSetting("SYS-10024", null, unity);

                                //批量手工备货平铺备货项到备货明细表
                                var stockups =
                                    CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10146", order.OWNER_ID, false)
                                     ? GenerateManualStockups(replenishmentTemplate, groupDetail.ToList(), unity, ownerRepo, locationRepo, stockupDetailRepo, repository, order, detail, workSetting)
                                     : GenerateManualExceedStockups(unity, wave, replenishmentTemplate, groupDetail.ToList(), order, detail);

                                // The SYS-10146 switch, checked per owner with a default of false,
                                // chooses between the two generators above; only the exceed
                                // generator receives the wave. TO_LPN_ID is then cleared on every
                                // generated row before the row is stored.
                                if (stockups.Count > 0)
                                {
                                    stockups.ForEach(e =>
                                    {
                                        e.TO_LPN_ID = null;
                                    });
                                    stockupDetails.AddRange(stockups);
                                    arrangedStockupDetail.AddRange(stockups);
                                    // Each generated row adds its quantity to the line. For
                                    // example, with ORDER_QTY 10, STOCKUP_QTY 4 and rows of 3 and
                                    // 3, the line becomes 7 with PartStockup, then 10 with
                                    // Stockup, and its order status is recalculated after each
                                    // row.
                                    foreach (shipping_stockup_detail stockupDetail in stockups)
                                    {
                                        if (detail != null)
                                        {
                                            //关联发货明细为已备货
                                            detail.IS_MANUAL_STOCKUP = "Y";
                                            detail.STOCKUP_QTY = detail.STOCKUP_QTY.GetDecPlus(stockupDetail.STOCKUP_QTY);
                                            detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY >= detail.ORDER_QTY ? DTO.Enum.OrderStockupStatus.Stockup : DTO.Enum.OrderStockupStatus.PartStockup;
                                            detail.ORDER_STATUS_SC = commMethod.GetShippingOrderDetailStatus(detail.SHIPPING_ORDER_ID, detail.LINE_ID, unity, detail);
                                            // After each row, the exceed-delivery check uses
                                            // allocated plus picked plus shipped as the used
                                            // quantity. A negative result appends the order and
                                            // line to errorMessage and throws, aborting the batch.
                                            if (commMethod.CheckOrderExceedDeliver(unity, detail.OWNER_ID,
                                                detail.ORDER_QTY.GetDecValue(), detail.ALLOCATED_QTY.GetDecPlus(detail.PICKED_QTY, detail.SHIPPED_QTY),
                                                null, null, detail) < decimal.Zero)
                                            {
                                                errorMessage += $"{detail.SHIPPING_ORDER_ID},{detail.LINE_ID.ToString()},{C.R("该订单明细超出超发上限,不能分配")}";
                                                throw new BusinessException(errorMessage);
                                            }

                                            //计算订单备货总数
                                            if (order != null)
                                            {
                                                // The order total grows by each row's quantity, and
                                                // a null row quantity counts as zero.
                                                order.TOTAL_STOCKUP_QTY = order.TOTAL_STOCKUP_QTY.GetDecPlus(stockupDetail.STOCKUP_QTY.GetValueOrDefault());
                                            }
                                        }
                                    }
                                }
                            }
                            // Only orders that produced rows are inserted, auto-assigned as
                            // stock-up tasks across all warehouses, given a LOC_CONVERGE value
                            // from that assignment, moved through the Stockup process step and
                            // logged as an operation.
                            if (stockupDetails.Count > 0)
                            {
                                repository.BatchInsert(stockupDetails.ToArray());
                                var userLisenseService = unity.Resolve<IUserLisenseService>();
                                userLisenseService.IsIncludeAllWarehouseTask = true;
                                userLisenseService.AutoAssignOrderStockupTask(stockupDetails.ToAssignTaskRuleVO(unity));
                                //更新订单料箱收敛
                                order.LOC_CONVERGE = userLisenseService.GenerateLocConvergeByAutoAssign(order);

                                commMethod.UpdateShippingOrderProcess(order.SHIPPING_ORDER_ID, order, oldStatus, order.ORDER_STATUS_SC, DTO.Enum.OrderOptionStep.Stockup, unity);
                                commMethod.ShippingOrderOperationNew(order.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000032", string.Empty, "OutboundInfoService_000132", unity, unitOfWork);
                            }
                            // Runs for every order, even one that produced no rows, while the
                            // order lock is still held.
                            unitOfWork.Commit();
                        }

                        //超发部分预存备货缺货补货信息，在出库订单的所有备货明细执行后统一生成补货任务
                        //临时解决多个出库单一起备货时，存在同一物料在不同库位的备货项会生成多条补货任务的问题
                        if (exceedStockupPres != null && exceedStockupPres.Count > 0)
                        {
                            // Uses the template and wave id resolved for the current order.
                            // GeneratePre builds replenishments from the pre-stored entries, and
                            // the result is passed to DisposeInv.
                            var replenishService = unity.Resolve<IReplenishmentTaskService>();
                            replenishService.Init(replenishmentTemplate, waveId, true);
                            var replenishments = replenishService.GeneratePre(exceedStockupPres);
                            replenishService.DisposeInv(replenishments);
                        }
                    }

                    // A wave total is the sum over the orders loaded in this batch plus the other
                    // orders of the same wave read from the database.
                    waves.ForEach(f =>
                    {
                        // 计算波次备货总数
                        var otherWaveOrders = repository.GetByQuery<shipping_order>(w => w.WAVE_ID == f.WAVE_ID && !orderIds.Contains(w.SHIPPING_ORDER_ID));
                        // For example, if batch orders in wave W total 5 and 7 and another order
                        // in W in the database totals 3, the wave total is 15. LINQ Sum over
                        // nullable decimals skips null totals. Only waves of orders in this batch
                        // are recalculated.
                        f.TOTAL_STOCKUP_QTY = orders.Where(w => w.WAVE_ID == f.WAVE_ID).Sum(s => s.TOTAL_STOCKUP_QTY) + otherWaveOrders.Sum(s => s.TOTAL_STOCKUP_QTY);
                        repository.Update(f);
                    });
                    // The unit of work is saved before the transaction commits. isCommitted is set
                    // only after both succeed.
                    unitOfWork.Commit();
                    transaction.Commit();
                    isCommitted = true;

                    #region 事务提交后，异步刷新波次状态，跳过锁更新波次状态
                    // The request's task context and warehouse configuration are captured here so
                    // the background task can restore them in its own child container. Any
                    // exception from the wave status refresh is caught and discarded inside that
                    // task, so it never changes the returned message.
                    TaskContext task = new TaskContext();
                    WHConfigQueryDTO wh = unity.Resolve<WHConfigQueryDTO>();
                    ScopedTask.Run((taskUnity) =>
                    {
                        task.SetTaskContext();
                        using (var _scope = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var scopeUnity = _scope.WorkContext as IWmsWorkContext;
                            var cur_commMethod = scopeUnity.Resolve<OutboundCommonMethod>();
                            try
                            {
                                waveIds.ForEach(f =>
                                {
                                    cur_commMethod.UpdateWaveStatus(null, f, null, scopeUnity, true);
                                });
                            }
                            catch (Exception)
                            {
                            }
                        }
                    });
                    #endregion 事务提交后，异步刷新波次状态
                }
                catch (Exception e)
                {
                    // After rollback the exception message becomes the result. isCommitted stays
                    // false, so no pick tasks follow.
                    transaction.Rollback();
                    errorMessage = e.Message;

                }
            }

            // Pick tasks are created after the transaction ends, only when it was committed.
            if (isCommitted && options != null && options.IsGeneratePickTask)
            {
                // Pick tasks are built from the rows of every order in the batch, after the
                // transaction has ended.
                CreatePickTask(unity, arrangedStockupDetail);
            }
            return errorMessage;
        }

        #endregion 批量手工备货
    }
}
