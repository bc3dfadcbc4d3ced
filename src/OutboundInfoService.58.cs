/*
 * Performs a manual stock-up for one shipping order line from a batch of requested stock-up rows.
 * Each row is checked against available inventory, and then the order is locked, intercepted and
 * validated. A replenishment template is chosen, and the rows are turned into stock-up detail
 * records by one of two builders, selected by a setting switch for the order's owner. Inside one
 * ReadCommitted transaction the records are completed and batch inserted, and their quantities are
 * rolled into the line and the order header before progress, the operation log, task assignment
 * and location convergence are saved. The class field exceedStockupPres is cleared before the
 * records are built and read near the end of the transaction. Replenishment, an asynchronous
 * stocked-up message and optional pick tasks run only when the steps before them succeed.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UtilityEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Api;
using SCM.Contract.WMS7.DTO.Enum;
using SCM.Contract.WMS7.DTO.Request;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ProcessControlAction;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 拣货,备货,理货相关接口
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 手动备货

        /// <summary>
        /// 手动备货,备多件
        /// </summary>
        /// <param name="shippingstocklist"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public string ManualStockUp(List<ShippingStockupDetailQueryDTO> shippingstocklist, Common.Processor.ShippingOrderOptions options = null)
        {
            // Stays empty on success; it becomes the returned message when work inside the
            // transaction fails.
            var result = string.Empty;

            var loginUser = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var unity = UnityTool.GetUnityContainer();
            var skuPackService = unity.Resolve<ISkuPackService>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var skuReplenishmentRepository = unity.Resolve<CrudRepository<sku_replenishment>>();
            var locationRepository = unity.Resolve<CrudRepository<location>>();
            var shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var replenishmentTemplateRepository = unity.Resolve<CrudRepository<replenishment_template>>();
            var shippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingStockupDetailRepository = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var wmsCrud = unity.Resolve<WMSCrudRepository>();
            var commonMethod = unity.Resolve<OutboundCommonMethod>();//通用方法
            var outboundFunction = unity.Resolve<OutboundFunction>();//订单业务规则
            // The interception manager is set up for the outbound module and given the data
            // provider, which is filled with the order line before Intercept is called.
            var orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>();
            var provide = unity.Resolve<IOutboundProcessDataProvide>();
            orderInterceptionManager.Init(Module.Outbound);
            orderInterceptionManager.SetProvide(provide);
            var wmsUnitOfWork = unity.Resolve<WMSUnitOfWork>();

            // An empty batch returns a message instead of throwing, so nothing is locked or
            // written.
            if (shippingstocklist.Count == 0)
            {
                return "没有需要处理的数据";
            }

            // Inventory is checked per row before any lock is taken, so a row asking for more than
            // is available fails early with nothing changed.
            foreach (var item in shippingstocklist)
            {
                CheckStockQtyOverInvAvailableQty(unity, item);
            }

            // The whole batch is treated as belonging to the first row's order; the lock is keyed
            // on this order id and retried once if it is held.
            var shippingOrderId = shippingstocklist[0].SHIPPING_ORDER_ID;
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<OrderOperationDesc>(
                    "ManualStockup", shippingOrderId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                // The warehouse id must be set before Lock is called, so the lock applies to the
                // current warehouse.
                qlm.SetWhId(CommonMethod.GetWhGid(unity));
                qlm.Lock();

                var shippingOrder = shippingOrderRepository.GetByID(shippingOrderId);
                if (shippingOrder == null)
                {
                    result = C.R("VAS_000007");
                    throw new BusinessException(result);
                }

                var shippingOrderOldStatus = shippingOrder.ORDER_STATUS_SC;
                // Only the first row's order line is loaded and updated below; ORDER_LINE_ID.Value
                // throws if that row has no line id.
                var detail = shippingOrderDetailRepository.GetByID(shippingstocklist[0].SHIPPING_ORDER_ID, shippingstocklist[0].ORDER_LINE_ID.Value);

                provide.SetProcessData(new List<shipping_order_detail>()
                {
                    detail
                });
                orderInterceptionManager.Intercept(shippingOrder.SHIPPING_ORDER_ID);

                // This first exceed-delivery check passes 0 as the quantity in use; the check is
                // repeated with allocated, picked and shipped quantities once the stock-up has
                // been added.
                commonMethod.CheckOrderExceedDeliver(unity, detail.OWNER_ID, CommonMethod.GetDecValue(detail.ORDER_QTY), 0, null, null, detail);

                // Cancellation is checked twice: once through the status code (Cancelled or
                // Closed) and once through the separate IS_CANCEL flag.
                if (shippingOrder.ORDER_STATUS_SC == CommonStatus.Cancelled ||
                    shippingOrder.ORDER_STATUS_SC == CommonStatus.Closed)
                {
                    result = string.Format("{0},{1}",
                        shippingOrder.SHIPPING_ORDER_ID,
                        C.R("订单为[取消]或[关闭]状态,不能备货"));
                    throw new BusinessException(result);
                }

                if (shippingOrder.IS_CANCEL == "Y")
                {
                    result = string.Format("{0},{1}",
                        shippingOrder.SHIPPING_ORDER_ID,
                        C.R("订单已取消,不能备货"));
                    throw new BusinessException(result);
                }

                outboundFunction.CheckShippingOrderStatus(unity, shippingOrder.SHIPPING_ORDER_ID,
                OrderOptionStep.Stockup, false, true);

                // A line that is already fully stocked up is rejected; for example, order quantity
                // 10 with stock-up quantity 10 fails here.
                if (detail.STOCKUP_QTY >= detail.ORDER_QTY)
                {
                    result = string.Format("{0},{1}",
                        shippingOrder.SHIPPING_ORDER_ID,
                        C.R("OutboundInfoService_000126_1"));
                    throw new BusinessException(result);
                }

                // Picked plus shipped quantity also blocks stock-up; for example, 4 picked and 6
                // shipped on an order of 10 makes 10 >= 10, so the line is rejected.
                if ((detail.PICKED_QTY + detail.SHIPPED_QTY) >= detail.ORDER_QTY)
                {
                    result = string.Format("{0},{1}",
                        shippingOrder.SHIPPING_ORDER_ID,
                        C.R("OutboundInfoService_000126_2"));
                    throw new BusinessException(result);
                }

                replenishment_template replenishmentTemplate = null;
                wave wave = null;

                // A waved order takes the replenishment template of its wave's template. An order
                // without a wave takes the template flagged as the order default. A wave id whose
                // wave is not found leaves the template null.
                if (!string.IsNullOrEmpty(shippingOrder.WAVE_ID))
                {
                    wave = wmsCrud.Get<wave>(n => n.WAVE_ID == shippingOrder.WAVE_ID);
                    if (wave != null)
                    {
                        var waveTemplate = wmsCrud.Get<wave_template>(n => n.WAVE_TEMPLATE_ID == wave.WAVE_TEMPLATE_ID);
                        if (!string.IsNullOrEmpty(waveTemplate?.REPLENISHMENT_TEMPLATE_ID))
                        {
                            replenishmentTemplate = replenishmentTemplateRepository.Get(s =>
                               s.REPLENISHMENT_TEMPLATE_ID == waveTemplate.REPLENISHMENT_TEMPLATE_ID);
                        }
                    }
                }
                else
                {
                    replenishmentTemplate = replenishmentTemplateRepository
                        .GetByQuery(s => s.IS_ORDER_REP_DEFAULT == "Y")
                        .FirstOrDefault();
                }

                // Entries left in this class field from an earlier call are discarded, so the
                // replenishment step near the end sees only what accumulates during this call.
                exceedStockupPres = null;

                // The setting read here is passed only to the builder used when the SYS-10146
                // switch is on for the order's owner.
                var sr = CacheMethod.GetSetting("SYS-10024", null, unity);
                var s1014 = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10146", shippingOrder.OWNER_ID);

                var shippingStockupDetails = new List<shipping_stockup_detail>();

                if (s1014)
                {
                    shippingStockupDetails = GenerateManualStockups(replenishmentTemplate,
                        shippingstocklist,
                        unity,
                        ownerRepository,
                        locationRepository,
                        shippingStockupDetailRepository,
                        wmsCrud,
                        shippingOrder,
                        detail,
                        sr);
                }
                else
                {
                    shippingStockupDetails = GenerateManualExceedStockups(unity,
                        wave,
                        replenishmentTemplate,
                        shippingstocklist,
                        shippingOrder,
                        detail);
                }

                SkuReplaceRatioQty skuReplaceRatioQty = null;
                // A substitute SKU is detected only by comparing the first row's SKU with the
                // line's SKU; the ratio is looked up under the SKU owner, or the order owner when
                // that is null, and a missing ratio stops the stock-up.
                if (shippingstocklist.Count > 0 && !(shippingstocklist[0].SKU_ID == detail.SKU_ID))
                {
                    skuReplaceRatioQty = unity.Resolve<ISkuReplaceService>().GetSkuReplaceRatioQty(detail.SKU_OWNER_ID ??
                        (detail.OWNER_ID), detail.SKU_ID, shippingstocklist[0].SKU_ID);
                    if (skuReplaceRatioQty == null)
                    {
                        throw new BusinessException(C.R(
                        string.Format("替代料货品[{0}]有误", shippingstocklist[0].SKU_ID)));
                    }
                }

                // Both builders can return no records; this guard stops the call before the
                // transaction opens.
                if (!shippingStockupDetails.Any())
                {
                    throw new BusinessException("构建数据异常，请检查SYS-10146配置，N:分配件拣货货位货品，Y：分配货品补货设置的货位用途货位");
                }

                var committed = false;
                // The unit-of-work commits below run inside this transaction, opened on the unit
                // of work's own data context, so any later failure still rolls all of them back.
                using (var trans = wmsUnitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        //构造拆分，设置无需创建LPN
                        shippingStockupDetails.ForEach(f =>
                        {
                            f.TO_LPN_ID = null;
                        });

                        var dataDefaultStockupDetailProcessor = unity.Resolve<DataDefaultRuleStockupDetailProcessor>();
                        dataDefaultStockupDetailProcessor.Init(shippingOrder.OWNER_ID, null);

                        // Device tasks are flagged "Y" only when options are given and request
                        // them; a null options object means "N".
                        var value = (options?.IsCreateDeviceTask ?? false) ? "Y" : "N";

                        // Owner-specific default rules are applied only when the owner has such
                        // settings, and they run before the batch insert.
                        if (dataDefaultStockupDetailProcessor.HasSetting)
                        {
                            shippingStockupDetails.ForEach(f =>
                            {
                                //设备系统等待生成设备任务
                                f.EQUIPMENT_CODE = f.EQUIPMENT_CODE ?? "";
                                dataDefaultStockupDetailProcessor.SetShippingOrderStockupDetailData(f);
                                dataDefaultStockupDetailProcessor.SetDataDefault(f);
                            });
                        }

                        wmsCrud.BatchInsert(shippingStockupDetails.ToArray());

                        // The rows are processed in order and the line's stock-up quantity
                        // accumulates across them, so the status after the last row reflects the
                        // whole batch.
                        foreach (shipping_stockup_detail item in shippingStockupDetails)
                        {
                            item.IS_CREATE_DEVICE_TASK = value;

                            item.EQUIPMENT_CODE = item.EQUIPMENT_CODE ?? "";

                            // For a substitute SKU, the pack is resolved by UOM first, then by
                            // pack level, and otherwise falls back to the EA pack with quantity 1;
                            // a pack found with no quantity gives 0.
                            if (skuReplaceRatioQty != null)
                            {
                                item.REPLACE_RATIO_QTY = skuReplaceRatioQty.ReplaceRatioQty;
                                item.PACK_ID = skuReplaceRatioQty.PackId;

                                //获得包装登记
                                skuPackService.Init(item.PACK_ID);
                                var packUOMDetail = skuPackService.GetPackByUom(item.UOM_ID);
                                if (packUOMDetail == null && !String.IsNullOrEmpty(item.PACK_LEVEL))
                                    packUOMDetail = skuPackService.GetPack(item.PACK_LEVEL);
                                if (packUOMDetail == null)
                                {
                                    item.PACK_QTY = 1;
                                    item.UOM_ID = skuPackService.EAPack.UOM_ID;
                                }
                                else
                                {
                                    item.PACK_QTY = packUOMDetail.PACK_QTY ?? 0;
                                    item.UOM_ID = packUOMDetail.UOM_ID;
                                }

                                item.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
                            }

                            if (detail != null)
                            {
                                // For example, with order quantity 10 and stock-up quantity 3, a
                                // row worth 4 gives 7, so the line is PartStockup; a further row
                                // worth 3 gives 10, so it becomes Stockup.
                                var stockupAllocateQty = item.GetDetailStockupQty();
                                detail.IS_MANUAL_STOCKUP = "Y";
                                detail.STOCKUP_QTY = CommonMethod.GetDecPlus(detail.STOCKUP_QTY, stockupAllocateQty);
                                detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY >= detail.ORDER_QTY ?
                                    OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                                detail.ORDER_STATUS_SC = commonMethod.GetShippingOrderDetailStatus(detail.SHIPPING_ORDER_ID, detail.LINE_ID, unity, detail);
                                // A negative result means the line now exceeds its delivery limit;
                                // the exception is caught below, which rolls back everything
                                // written so far and returns the message.
                                if (commonMethod.CheckOrderExceedDeliver(unity, detail.OWNER_ID, CommonMethod.GetDecValue(detail.ORDER_QTY),
                                    CommonMethod.GetDecPlus(detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY), null, null, detail) < 0)
                                {
                                    result += string.Format("{0},{1},{2}",
                                   detail.SHIPPING_ORDER_ID,
                                   detail.LINE_ID,
                                   C.R("该订单明细超出超发上限,不能分配"));
                                    throw new BusinessException(result);
                                }

                                if (shippingOrder != null)
                                {
                                    //修改单头
                                    shippingOrder.TOTAL_STOCKUP_QTY = CommonMethod.GetDecPlus(shippingOrder.TOTAL_STOCKUP_QTY, item.STOCKUP_QTY);
                                    CommonMethod.AutoFillModelData(shippingOrder, unity);
                                }
                            }
                        }

                        // The old status captured before any change lets the progress record
                        // compare the order's status before and after this stock-up.
                        commonMethod.UpdateShippingOrderProcess(shippingOrder.SHIPPING_ORDER_ID, shippingOrder, shippingOrderOldStatus, shippingOrder.ORDER_STATUS_SC,
                            OrderOptionStep.Stockup, unity);

                        commonMethod.ShippingOrderOperationNew(shippingOrder.SHIPPING_ORDER_ID,
                            string.Empty,
                            "OutboundInfoService_000032",
                            string.Empty,
                            "OutboundInfoService_000132",
                            unity, wmsUnitOfWork);

                        // This commit saves the stock-up changes before task assignment, which
                        // works from the inserted detail records.
                        wmsUnitOfWork.Commit();

                        //自动分配货位汇聚
                        var userLisenseService = unity.Resolve<IUserLisenseService>();
                        // Task assignment looks across all warehouse tasks, and the convergence
                        // location it produces is stored on the order header and saved by the
                        // second commit.
                        userLisenseService.IsIncludeAllWarehouseTask = true;
                        userLisenseService.AutoAssignOrderStockupTask(UserLisenseServiceExtensions
                            .ToAssignTaskRuleVO(shippingStockupDetails, unity));
                        shippingOrder.LOC_CONVERGE = userLisenseService.GenerateLocConvergeByAutoAssign(shippingOrder);
                        AutoFillModelData(shippingOrder);

                        wmsUnitOfWork.Commit();

                        // Replenishment runs only when entries for excess stock-up were gathered
                        // during this call, using the template chosen earlier, which may be null.
                        if (exceedStockupPres != null && exceedStockupPres.Count > 0)
                        {
                            var replenishmentTaskService = unity.Resolve<IReplenishmentTaskService>();

                            replenishmentTaskService.Init(replenishmentTemplate, shippingOrder.WAVE_ID, true);
                            var replenishmentPreviewModels = replenishmentTaskService.GeneratePre(exceedStockupPres);
                            replenishmentTaskService.DisposeInv(replenishmentPreviewModels);
                        }

                        trans.Commit();
                        committed = true;

                        // The stocked-up message is started only after the database commit, on its
                        // own task context, so it cannot report work that was rolled back.
                        TaskContextExtensions.RunAsync(new TaskContextWithWh(unity),
                            (taskUnity) =>
                            {
                                SendOrderStockupedMessage(taskUnity, shippingOrderId);
                            });
                    }
                    catch (Exception ex)
                    {
                        // The unit of work is reset before rollback so its pending changes are
                        // dropped; the error is logged and returned rather than rethrown.
                        wmsUnitOfWork.Reset();
                        trans.Rollback();
                        result = ex.Message;
                        LogEx.LogInfo(JsonConvert.JsonSerializer(ex, false));
                    }
                }

                // Pick tasks are created after the transaction block, only when it committed,
                // using the records built before it; this runs only when the caller asks for it
                // through the options.
                if (committed && options != null && options.IsGeneratePickTask)
                {
                    CreatePickTask(unity, shippingStockupDetails);
                }
            }

            // Returns an empty string on success, or the failure message from inside the
            // transaction; validation failures before the transaction are thrown instead.
            return result;
        }


        #endregion
    }
}
