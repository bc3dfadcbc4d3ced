/*
 * Recomputes the header totals and status of each shipping order in a comma-separated id list
 * after an outbound step has run forward or been reversed, saves the order, and then runs
 * follow-up work for it. For each id a child container is opened, and its repositories, unit of
 * work and helper services are resolved from it. The detail rows give the summed quantities,
 * pre-allocation and stock-up states, and the actual ship date; the status helper, owner step
 * settings and the drop-box process row give the order status, which is committed before TMS is
 * told about allocation changes. After that scope ends, OMS status messages may be queued on a
 * background task, and for the shipping step inventory history is handled and the reverse-shipping
 * hook is run, each in a fresh scope. Errors are logged and their messages appended to the
 * returned string instead of being thrown.
 */
using SCM.WMS7.DTO;
using Autofac;
using Dapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DAL.Entities;
using Quantum.FrameWorkCore.DAL.Exts;
using Quantum.FrameWorkCore.DAL.ObjQuery;
using Quantum.FrameWorkCore.DTOs;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ErrorHanding;
using Quantum.FrameWorkCore.Helps;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Ref;
using Quantum.FrameWorkCore.WebUI;
using Quantum.SimpleCrypt;
using Quantum.SimpleCrypt.SimpleCryptTool;
using SCM.Contract.Cloud.Data;
using SCM.Contract.Cloud.Dto;
using SCM.Contract.Cloud.Wcs;
using SCM.Contract.Common.Client;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.Dto;
using SCM.Contract.Log.IService;
using SCM.Contract.Message.Dto;
using SCM.Contract.Message.Enum;
using SCM.Contract.Message.IService;
using SCM.Contract.Message.Service;
using SCM.Contract.Mobile.Dto;
using SCM.Contract.RoleManage.Dto;
using SCM.Contract.RoleManage.Service;
using SCM.Contract.TMS7.Dto;
using SCM.Contract.WMS7.Dto;
using SCM.Contract.WMS7.Dto.RuleModel;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WMS7.Model.RequestDt;
using SCM.Contract.WMS7.Model.ResponseDt;
using SCM.Contract.WMS7.Model.ResponseDt.WaveData;
using SCM.Contract.WMS7.Model.ResponseDt.WaveFinish;
using SCM.Contract.WMS7.Model.Webapi;
using SCM.Contract.WMS7.Model.WebApi;
using SCM.Contract.WMS7.SetFile;
using SCM.Contract.WMS7.Storage.Dto;
using SCM.Contract.WMS7.Storage.IService;
using SCM.Contract.WMS7.Storage.Service;
using SCM.Contract.WMS7.SumTask;
using SCM.Contract.WMS7.SumTask.Dto;
using SCM.Contract.WMS7.SumTask.Service;
using SCM.Contract.WMS7.WmsInterface;
using SCM.Contract.WMS7.WmsInterface.Model;
using SCM.Contract.WMS7.WmsInterface.UDF;
using SCM.WMS7.DTO.ApiModel;
using SCM.WMS7.DTO.ApiModel.NonSapModel;
using SCM.WMS7.DTO.BarCodeModel;
using SCM.WMS7.DTO.BusinessModel;
using SCM.WMS7.DTO.ErrCodeEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryParams;
using SCM.WMS7.DTO.RuleModel;
using SCM.WMS7.DTO.Settings;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Services.IService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Services.Storage;
using SCM.Contract.Configration;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.WebCommon.AbstractList;
using SCM.WMS7.Service.Serivices.Signal;
using MySqlConnector;
using SCM.Contract.WMS7.App;
using System.ServiceModel;
using System.Security.Cryptography;
using SCM.WMS7.Service.Serivices.Outbound.WorkCache;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        #region 共用方法



        /// <summary>
        /// 循环更新出库订单状态
        /// </summary>
        /// <param name="shippingorderids"></param>
        /// <returns></returns>
        public string UpdateStatusPross(string shippingorderids, int ExecStep, bool IsForward, List<SyncResult> ResList, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null, object shippingAppointDate = null, ShippingOrderOptions options = null)
        {
            // strRtn collects the Message of every exception caught on this thread, from every
            // order, in the order they occur; an empty return means none of the handlers below
            // caught an error.
            var strRtn = string.Empty;
            if(options == null)
            {
                // A missing options object is replaced by defaults, so later reads of
                // options.OrderStatus and options.IsSendMessageOmsStatusChange never dereference
                // null.
                options = new ShippingOrderOptions();
            }
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            try
            {
                LogEx.LogInfo(string.Format("循环更新订单状态：{0},执行步骤：{1}", shippingorderids, ExecStep));
                //循环订单对主单进行操作
                var idList = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                // Empty entries are dropped, so "A,,B," yields two ids. Duplicates are kept, and
                // such an order is processed twice. A null id list throws on Split and ends in the
                // outermost catch.
                foreach (var shippingorderid in idList)
                {
                    // Only the sync results whose DATA_ID matches this order count toward the
                    // outcome passed to UpdateShippingOrderProcess.
                    var syncResultByShippingOrderIdList = ResList.Where(w => w.DATA_ID == shippingorderid).ToList();
                    // The outcome is 2 when there are no results or all of them failed, 3 when
                    // some but not all failed, and otherwise stays 1. Example: 4 results with one
                    // IS_OK "N" give 3, 4 with all "N" give 2, and 4 with none "N" give 1.
                    int oddlStatus = !syncResultByShippingOrderIdList.Any() ? 2 : 1;
                    var syncResultFalidListByShippingOrderId = syncResultByShippingOrderIdList.Where(w => w.IS_OK == "N").ToList();
                    if (syncResultByShippingOrderIdList.Count > 0 && syncResultFalidListByShippingOrderId.Count == syncResultByShippingOrderIdList.Count)
                    {
                        oddlStatus = 2;//发送结果全部失败
                    }
                    else if (syncResultByShippingOrderIdList.Count > 0 && syncResultFalidListByShippingOrderId.Count > 0 && syncResultFalidListByShippingOrderId.Count < syncResultByShippingOrderIdList.Count)
                    {
                        oddlStatus = 3; //发送结果部分失败
                    }

                    // These are declared outside the scope so the after-save section at the end of
                    // the loop body can still use them; if loading throws before shippingmodel is
                    // assigned, that section is skipped.
                    shipping_order shippingmodel = null;
                    List<shipping_order_detail> DetailList = null;
                    // This flag is true only when setting SYS-10174 is on and this call is for the
                    // shipping step. It chooses between sending OMS messages inside the
                    // transaction (true) and on a background task after it (false).
                    var isEnableMseeageChange = false;


                    // Every order resolves its services from its own child scope, which is
                    // disposed when this block ends, including on continue.
                    using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var taskUnity = scope.WorkContext as IWmsWorkContext;
                        isEnableMseeageChange = CacheSysSetting.IsSettingSwitchOn(taskUnity, "SYS-10174") && new List<int>() { OrderOptionStep.Shipping }.Contains(ExecStep);
                        try
                        {
                            #region 加载基础数据
                            // shippingAppointDate arrives as object; only a boxed DateTime
                            // survives this cast, and any other type becomes null and is ignored
                            // below.
                            DateTime? shippingAppointDate_ = shippingAppointDate as DateTime?;
                            LogEx.LogInfo(string.Format("订单：{0},开始执行状态更新", shippingorderid));
                            var crudRepository = taskUnity.Resolve<CrudRepositoryBase>();
                            var shippingorderRespo = taskUnity.Resolve<CrudRepository<shipping_order>>();
                            var shippingdetailRespo = taskUnity.Resolve<CrudRepository<shipping_order_detail>>();
                            var detailhistoryRespo = taskUnity.Resolve<CrudRepository<shipping_detail_history>>();
                            var CommonMethod = taskUnity.Resolve<OutboundCommonMethod>();
                            var unitOfWorkWrap = taskUnity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                            var unitOfWork = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();

                            var mivirioService = taskUnity.Resolve<IMivirioService>();

                            // The order's shipping_process row supplies the OOPS_GUID used later
                            // to find the owner's step settings.
                            var shippingProcess = crudRepository.GetByID<shipping_process>(shippingorderid);
                            //先获取订单头信息
                            LogEx.LogInfo(string.Format("订单：{0},开始查询订单数据", shippingorderid));
                            shippingmodel = shippingorderRespo.GetByID(shippingorderid);

                            // beforeStatus keeps the status as loaded, so the process diagram
                            // update can compare the old status with the new one.
                            var beforeStatus = shippingmodel.ORDER_STATUS_SC;

                            // Cancelled or closed orders are skipped entirely. The continue leaves
                            // the scope without a commit, and it also bypasses the after-save
                            // section in the same loop pass.
                            if (shippingmodel.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled)
                                || shippingmodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                            {
                                // 取消/关闭状态不需要再更新
                                continue;
                            }

                            LogEx.LogInfo(string.Format("订单：{0},查询订单明细数据", shippingorderid));
                            DetailList = shippingdetailRespo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                            LogEx.LogInfo(string.Format("订单：{0},查询订单发货明细数据", shippingorderid));
                            var detailHistoryList = detailhistoryRespo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                            LogEx.LogInfo(string.Format("订单：{0},汇总订单明细数据", shippingorderid));

                            // Header totals are rebuilt by summing every detail line, so they
                            // always mirror the details rather than being adjusted step by step.
                            shippingmodel.TOTAL_ORDER_QTY = DetailList.Sum(s => s.ORDER_QTY);
                            shippingmodel.TOTAL_ALLOCATED_QTY = DetailList.Sum(s => s.ALLOCATED_QTY);
                            shippingmodel.TOTAL_PICKED_QTY = DetailList.Sum(s => s.PICKED_QTY);
                            shippingmodel.TOTAL_PREALLOCATED_QTY = DetailList.Sum(s => s.PREALLOCATED_QTY);
                            // All quantity preallocated gives Complete, none gives New, and
                            // anything else gives Processing. Example: ordered 10 and preallocated
                            // 4 gives Processing; ordered 0 and preallocated 0 gives New, because
                            // the first test needs a positive total.
                            if (shippingmodel.TOTAL_PREALLOCATED_QTY == shippingmodel.TOTAL_ORDER_QTY
                                && shippingmodel.TOTAL_PREALLOCATED_QTY > 0)
                            {
                                shippingmodel.PREALLOCATED_STATUS_SC = ProcessStatus.Complete;
                            }
                            else if (shippingmodel.TOTAL_PREALLOCATED_QTY == 0)
                            {
                                shippingmodel.PREALLOCATED_STATUS_SC = ProcessStatus.New;
                            }
                            else
                            {
                                shippingmodel.PREALLOCATED_STATUS_SC = ProcessStatus.Processing;
                            }

                            shippingmodel.TOTAL_REVIEWED_QTY = DetailList.Sum(s => s.REVIEWED_QTY);
                            shippingmodel.TOTAL_SHIPPED_QTY = DetailList.Sum(s => s.SHIPPED_QTY);
                            shippingmodel.TOTAL_STOCKUP_QTY = DetailList.Sum(s => s.STOCKUP_QTY);
                            // A positive total equal to the order gives Stockup, a positive total
                            // below it gives PartStockup, and zero gives New. A total above the
                            // ordered quantity matches no branch, so the stored STOCKUP_STATUS_SC
                            // is kept. Example: ordered 10 and stocked 6 gives PartStockup.
                            if (shippingmodel.TOTAL_STOCKUP_QTY > 0 && shippingmodel.TOTAL_STOCKUP_QTY == shippingmodel.TOTAL_ORDER_QTY)
                            {
                                shippingmodel.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                            }
                            else if (shippingmodel.TOTAL_STOCKUP_QTY > 0 && (shippingmodel.TOTAL_STOCKUP_QTY < shippingmodel.TOTAL_ORDER_QTY))
                            {
                                shippingmodel.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                            }
                            else if (shippingmodel.TOTAL_STOCKUP_QTY == 0)
                            {
                                shippingmodel.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            }

                            //取最大发货时间
                            var lastShipTime = detailHistoryList.Max(m => m.SHIPPED_DATE);
                            //设置实际发货为最大发货日期 
                            //出库单 反向 实际发货时间处理
                            if (!IsForward)
                            {
                                // In reverse mode the ship date is recomputed only while something
                                // is still shipped; with nothing shipped, the stored date is left
                                // untouched here.
                                if (shippingmodel.TOTAL_SHIPPED_QTY > 0)
                                {
                                    //Configration SYS-10022 不为空且有效
                                    var shipDateConfig = CacheMethod.GetSetting("SYS-10022", shippingmodel.OWNER_ID, taskUnity);
                                    // Setting SYS-10022 is read per owner. When it is missing or
                                    // blank, no rule runs, and ACTUAL_SHIP_DATE keeps its stored
                                    // value until the checks below.
                                    if (shipDateConfig != null && !string.IsNullOrEmpty(shipDateConfig.VALUE))
                                    {
                                        // The value is trimmed, so " 2 " still selects the
                                        // request-ship-date rule; any unrecognised value falls to
                                        // the default and uses the latest history ship date.
                                        switch (shipDateConfig.VALUE.Trim())
                                        {
                                            case "2":
                                                {
                                                    shippingmodel.ACTUAL_SHIP_DATE = shippingmodel.REQUEST_SHIP_DATE; //默认出库单的最大发运时间=要求发货日期
                                                }
                                                break;
                                            case "3":
                                                {
                                                    shippingmodel.ACTUAL_SHIP_DATE = shippingmodel.REQUEST_ARRIVAL_DATE; //默认出库单的最大发运时间=要求收货日期
                                                }
                                                break;
                                            case "1":
                                            default:
                                                { shippingmodel.ACTUAL_SHIP_DATE = lastShipTime; }  //默认出库单的最大发运时间=最大实发时间
                                                break;
                                        }
                                    }
                                    // An appointed date passed by the caller overrides whatever
                                    // the setting chose.
                                    if(shippingAppointDate_ != null)
                                    {
                                        shippingmodel.ACTUAL_SHIP_DATE = shippingAppointDate_.Value ;
                                    }
                                    // If the date is still empty or DateTime.MinValue after these
                                    // rules, for example when rule "2" copies an unset
                                    // REQUEST_SHIP_DATE, the latest shipped date from history is
                                    // used.
                                    if (shippingmodel.ACTUAL_SHIP_DATE == null || shippingmodel.ACTUAL_SHIP_DATE == DateTime.MinValue)
                                    {
                                        shippingmodel.ACTUAL_SHIP_DATE = lastShipTime;
                                    }
                                }
                            }
                            //当发货量为0时，实际发货时间设置为空；
                            if (IsForward && shippingmodel.TOTAL_SHIPPED_QTY == 0 && shippingmodel.ACTUAL_SHIP_DATE != null && shippingmodel.ACTUAL_SHIP_DATE != DateTime.MinValue)
                            {
                                // Forward runs clear the date once the shipped total is zero, so
                                // an order with nothing shipped carries no actual ship date, and
                                // the expense charge date copied next follows it.
                                shippingmodel.ACTUAL_SHIP_DATE = null;
                            }

                            //指定更替费用开始时间为实际发货时间
                            shippingmodel.EXPENSE_CHARGE_DATE = shippingmodel.ACTUAL_SHIP_DATE;

                            #endregion

                            #region 获取订单状态
                            LogEx.LogInfo(string.Format("订单：{0},计算订单状态", shippingorderid));
                            // The status helper receives the detail list just loaded, so it works
                            // from the same rows the totals were summed from.
                            var orderStatus = CommonMethod.GetShippingOrderStatus(shippingmodel.SHIPPING_ORDER_ID,
                                taskUnity, DetailList);
                            // 正向执行状态
                            // 当前订单状态 小于 当前执行步骤-5 会更新状态
                            // 要求 当前订单状态 = 执行步骤-10
                            // 原因 动态库存出库时遇到过通过状态03分配确认后 修改订单状态
                            if (IsForward && orderStatus < ExecStep - 5)
                            {
                                // This runs only when the computed status lags more than 5 behind
                                // the step; for example, ExecStep 40 with status 30 qualifies
                                // because 30 < 35. The process list row for this step is located,
                                // and the step with the highest SEQ_NO before it is taken as the
                                // previous step.
                                var shippingProcessList = crudRepository.GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingorderid);
                                decimal? endSeqNo = shippingProcessList.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == ExecStep)?.SEQ_NO;
                                // If no row matches ExecStep, endSeqNo is null, every SEQ_NO <
                                // null comparison is false, and executeOpstepSc ends up null, so
                                // no setting is looked up.
                                var executeOpstepSc = shippingProcessList.OrderBy(o => o.SEQ_NO).Where(w=>w.SEQ_NO < endSeqNo).LastOrDefault()?.EXECUTE_OPSTEP_SC;
                                // The owner setting is matched on the order's OOPS_GUID and the
                                // previous step's code as text.
                                var ownerOpSettingUdf = executeOpstepSc == null ? null : crudRepository.Get<owner_op_setting_udf>(n => n.OOPS_GUID == shippingProcess.OOPS_GUID && n.EXECUTE_STEP_CODE == executeOpstepSc.ToString());
                                if (ownerOpSettingUdf != null)
                                {
                                    // A COMPLETE_STATUS that is blank, non-numeric or not above
                                    // zero leaves the computed status unchanged; a value of "35"
                                    // would replace 30 with 35.
                                    int.TryParse(ownerOpSettingUdf.COMPLETE_STATUS, out var tempOdrStatus);
                                    if (tempOdrStatus > 0)
                                    {
                                        orderStatus = tempOdrStatus;
                                    }
                                }
                            }
                            // orderStatus also stays in its local variable. The drop-box,
                            // additional-allocation and diagram steps below test this value, not
                            // the possibly reassigned ORDER_STATUS_SC.
                            shippingmodel.ORDER_STATUS_SC = orderStatus;

                            // 逆向执行状态
                            if (IsForward == false
                                && shippingmodel.ORDER_STATUS_SC != ExecStep
                                && shippingmodel.ORDER_STATUS_SC != ExecStep - 5)
                            {
                                // Reverse runs keep the computed status only if it equals ExecStep
                                // or ExecStep - 5 (40 or 35 for step 40). Otherwise it is
                                // recomputed with the container from UnityTool.GetUnityContainer
                                // and without the preloaded detail list.
                                shippingmodel.ORDER_STATUS_SC = CommonMethod.GetShippingOrderStatus(shippingmodel.SHIPPING_ORDER_ID, UnityTool.GetUnityContainer(ref wh));
                            }

                            #region 落箱
                            // 如果订单配置有已拣选\已发运状态
                            if (orderStatus == OrderStatus.PartPicked || orderStatus == OrderStatus.Picked)
                            {
                                // 落箱完成，则回设状态
                                if (ExecStep == OrderStatus.ShippingContainer)
                                {
                                    // When the drop-box step itself is being processed, the status
                                    // comes from the caller's options; if options.OrderStatus is
                                    // unset, GetValueOrDefault writes 0.
                                    shippingmodel.ORDER_STATUS_SC = options.OrderStatus.GetValueOrDefault();
                                }
                                else
                                {
                                    // 判断 是否启用落箱，
                                    // 如果启用落箱，并落箱未完成，则回填状态
                                    var endPro = crudRepository.GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingorderid && n.EXECUTE_OPSTEP_DESCR == "落箱").FirstOrDefault();
                                    if (endPro != null)
                                    {
                                        // PROCESS_STATUS 20 maps to partially dropped and 30 to
                                        // fully dropped; any other value leaves the picked status
                                        // in place.
                                        if (endPro.PROCESS_STATUS == 20)
                                        {
                                            // 已拣选 => 部分落箱
                                            shippingmodel.ORDER_STATUS_SC = OrderStatus.PartShippingContainer;
                                        }
                                        else if (endPro.PROCESS_STATUS == 30)
                                        {
                                            // 已拣选 => 已落箱
                                            shippingmodel.ORDER_STATUS_SC = OrderStatus.ShippingContainer;
                                        }
                                    }
                                }
                            }
                            #endregion 落箱

                            // additionalAlloatedProcess is optional. It is invoked only on reverse
                            // runs whose computed status is Allocated, and it runs before the
                            // order is saved.
                            if(additionalAlloatedProcess != null
                                && !IsForward && orderStatus == OrderStatus.Allocated)
                            {
                                additionalAlloatedProcess.Exceute(shippingorderid);
                            }

                            #endregion
                            this.AutoFillModelData(shippingmodel);
                            SCM.WMS7.Service.Common.CommonMethod.CheckQty(shippingmodel);

                            #region 更新订单状态图
                            LogEx.LogInfo(string.Format("订单：{0},更新状态图", shippingorderid));
                            // The diagram update receives the loaded status, the computed
                            // orderStatus (not the drop-box value), the sync outcome, and the
                            // failed results' ERROR_MSG values joined by commas as its log; with
                            // no failures, that log is an empty string.
                            CommonMethod.UpdateShippingOrderProcess(shippingorderid, shippingmodel, beforeStatus, orderStatus, ExecStep, taskUnity, IsForward, oddlStatus, operationlog: string.Join(",", syncResultFalidListByShippingOrderId.Select(s => s.ERROR_MSG)));
                            #endregion

                            #region 生成发货消息
                            // On the in-transaction OMS path, messages are built only when the
                            // caller asked for them, the order came from "FromOms" and it has an
                            // OUTBOUND_ID.
                            if (isEnableMseeageChange && options.IsSendMessageOmsStatusChange && shippingmodel.ORDER_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(shippingmodel.OUTBOUND_ID))
                            {
                                var invModelList = new List<InvSumByOwnerSku>();
                                var invskuuudlist = DetailList.Select(p => p.SKU_ID).Distinct().ToList();
                                // Distinct SKU ids are joined with "','" into one string for the
                                // inventory summary helper, so SKUs A and B become A','B.
                                invModelList = SCM.WMS7.Service.Common.CommonMethod.GetInvSumByOwnerSkuList(taskUnity, shippingmodel.OWNER_ID, string.Join("','", invskuuudlist.ToArray()));
                                var statusGroup = this.GetShippingOrderOMSStatusGroup(taskUnity, shippingorderid); ;
                                SyncUpdateOMSStatus(shippingmodel, DetailList, detailHistoryList, IsForward, invModelList, statusGroup, loginUser, userssid, taskUnity);
                            }
                            #endregion

                            #region  发货处理

                            // For the shipping step, the shipping message is stored through the
                            // same work context before the commit.
                            if (ExecStep == OrderOptionStep.Shipping)
                            {
                                SaveShippingMessage(taskUnity, shippingmodel.SHIPPING_ORDER_ID);
                            }

                            #endregion

                            // Everything above is written by this commit. The TMS notifications
                            // below run after it, so if they throw, the saved status remains and
                            // only the error message is reported.
                            unitOfWorkWrap.Commit();
                            LogEx.LogInfo(string.Format("订单：{0},状态更新结束", shippingorderid));

                            // A forward run that returns the order to New tells TMS
                            // "CancelAllocate", while a reverse run ending at Allocated sends
                            // "Allocate".
                            if (IsForward)
                            {
                                // 修改分配确认通知TMS
                                if (shippingmodel.ORDER_STATUS_SC == OrderStatus.New)
                                {
                                    mivirioService.WmsPickDetailAreaIdToTms(new List<string>() { shippingmodel.SHIPPING_ORDER_ID }, "CancelAllocate");
                                }
                            }
                            else
                            {
                                // 反向修改修改分配确认通知TMS
                                if (shippingmodel.ORDER_STATUS_SC == OrderStatus.Allocated)
                                {
                                    mivirioService.WmsPickDetailAreaIdToTms(new List<string>() { shippingmodel.SHIPPING_ORDER_ID }, "Allocate");
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            // The error is logged, recorded as an event on a background scoped
                            // task together with the order id, warehouse, step, direction, sync
                            // outcome and the appointed date or now, and appended to the return
                            // string; the loop then moves to the next id.
                            LogEx.LogError($"出库订单:{shippingorderid},状态更新错误,{JsonConvert.JsonSerializer(err)}");
                            LogEx.LogError(err);
                            var messagestr = JsonConvert.JsonSerializer(new List<object>() { shippingorderid, wh.WH_GID, ExecStep, IsForward, oddlStatus, (shippingAppointDate as DateTime?) ?? DateTime.Now, JsonConvert.JsonSerializer(err) });
                           
                            ScopedTask.Run((taskUnity) =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("Outbound_000246"), messagestr, loginUser, userssid, null, null, null, shippingorderid);
                            });
                            strRtn += err.Message;
                        }
                    }
                    // This section runs after the scope has been disposed, and it also runs when
                    // the save failed after the order was loaded, because it uses the in-memory
                    // model.
                    if (shippingmodel != null)
                    {
                        #region 执行后的函数
                        if (DetailList != null)
                        {
                            // The background OMS path is used only when the in-transaction path
                            // was off, the final status is one of the listed states, and the order
                            // came from OMS with an OUTBOUND_ID.
                            if (!isEnableMseeageChange
                                &&
                                    (
                                        shippingmodel.ORDER_STATUS_SC == OrderStatus.New
                                        || shippingmodel.ORDER_STATUS_SC == OrderStatus.Allocated
                                        || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartAllocated
                                        || shippingmodel.ORDER_STATUS_SC == OrderStatus.Picked
                                        || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartPicked
                                        || shippingmodel.ORDER_STATUS_SC == OrderStatus.Shipped
                                        || shippingmodel.ORDER_STATUS_SC == OrderStatus.PartShipped
                                        )
                                && shippingmodel.ORDER_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(shippingmodel.OUTBOUND_ID))
                            {
                                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                                {
                                    try
                                    {
                                        var taskUnity = scope.WorkContext as IWmsWorkContext;
                                        var invskuuudlist = DetailList.Select(p => p.SKU_ID).Distinct().ToList();
                                        // Detail history is re-read in a new scope after the save,
                                        // so the background task receives the rows as they stand
                                        // now rather than the list loaded earlier.
                                        var wmsHistoryList = taskUnity.Resolve<CrudRepository<shipping_detail_history>>().GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                                        var invModelList = new List<InvSumByOwnerSku>();
                                        invModelList = CommonMethod.GetInvSumByOwnerSkuList(taskUnity, shippingmodel.OWNER_ID, string.Join("','", invskuuudlist.ToArray()));
                                        var statusGroup = this.GetShippingOrderOMSStatusGroup(taskUnity, shippingorderid);
                                        //需要开启线程多线程执行
                                        if (options.IsSendMessageOmsStatusChange)
                                        {
                                            LogEx.LogInfo($"订单[{shippingorderid}]异步发送消息开始");
                                            // The current task context is captured here and
                                            // restored inside the background task. The lambda
                                            // resolves its own unit of work from the context it is
                                            // given, commits it, and sends the event log.
                                            var task = new TaskContext();
                                            ScopedTask.Run((taskUnity) =>
                                            {
                                                LogEx.LogInfo($"订单[{shippingorderid}]异步发送消息线程内开始");
                                                task.SetTaskContext();
                                                var unitOfWrap = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
                                                SyncUpdateOMSStatus(shippingmodel, DetailList, wmsHistoryList, IsForward, invModelList, statusGroup, loginUser, userssid, taskUnity);
                                                unitOfWrap.Commit();
                                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                                                LogEx.LogInfo($"订单[{shippingorderid}]异步发送消息线程内结束");
                                            });

                                            LogEx.LogInfo($"订单[{shippingorderid}]异步发送消息结束");
                                        }

                                    }

                                    catch (Exception erroms)
                                    {
                                        // Failures while preparing the OMS data are logged and
                                        // added to the return string, and they do not stop the
                                        // shipping post-processing below.
                                        LogEx.LogError(C.R("Outbound_000244"));
                                        LogEx.LogError(erroms);
                                        strRtn += erroms.Message;
                                    }

                                }
                            }
                        }
                        // Shipping post-processing uses another fresh scope; nothing happens here
                        // for steps other than shipping.
                        using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var taskUnity = scope.WorkContext as IWmsWorkContext;
                            // 更新数据完成则执行
                            // 调用出库过账逻辑
                            // 如果是发货，则执行
                            if (ExecStep == OrderOptionStep.Shipping)
                            {
                                var CommonMethod = taskUnity.Resolve<OutboundCommonMethod>();
                                var unitOfWrap = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
                                var invHistoryRespo = taskUnity.Resolve<CrudRepository<inventory_history>>();

                                try
                                {
                                    if (IsForward)
                                    {
                                        // On a forward shipping run, if none of the order's
                                        // inventory_history rows is billed (IS_BILLING "Y"), all
                                        // of its INVENTORY_HISTORY rows are deleted; a single
                                        // billed row prevents the delete. The commit runs either
                                        // way.
                                        if (invHistoryRespo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && q.IS_BILLING.Equals("Y")).ToList().Count == 0)
                                        {
                                            SCM.WMS7.Service.Common.CommonMethod.ExecuteDeleteSqlCommand(unitOfWrap, "INVENTORY_HISTORY", "SHIPPING_ORDER_ID", shippingorderid);
                                        }
                                        unitOfWrap.Commit();
                                    }
                                    else
                                    {
                                        // A reverse shipping run that still ends as Shipped with
                                        // no billed history only records an event on a background
                                        // task, carrying the order id and wh.WH_GID, or the
                                        // order's WH_ID when wh is null.
                                        if (invHistoryRespo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && q.IS_BILLING.Equals("Y")).ToList().Count == 0 && shippingmodel.ORDER_STATUS_SC == OrderStatus.Shipped)
                                        {
                                            ScopedTask.Run((taskUnity) =>
                                            {
                                                MessageTool.SaveEventLog("WMS", C.R("Outbound_000245"), JsonConvert.JsonSerializer(new[] { shippingorderid, wh != null ? wh.WH_GID : shippingmodel.WH_ID }), loginUser, userssid);
                                            });
                                        }
                                    }
                                }
                                catch (Exception err)
                                {
                                    LogEx.LogError(C.R("发货处理库存快照错误"));
                                    LogEx.LogError(err);
                                    strRtn += err.Message;
                                }
                                // This separate try keeps a failure in the history step from
                                // preventing the reverse hook; each failure appends its own
                                // message.
                                try
                                {
                                    if (!IsForward)
                                    {
                                        //向前向后的事件在后续处理
                                        CommonMethod.DoSomethingAfterShipping(shippingmodel, wh?.WH_GID, IsForward, true,false);
                                    }
                                }
                                catch (Exception err)
                                {
                                    LogEx.LogError(C.R("发货处理DoSomethingAfterShipping错误"));
                                    LogEx.LogError(err);
                                    strRtn += err.Message;
                                }
                            }
                        }
                        #endregion
                    }
               
                }
                
            }
            catch (Exception err)
            {
                // This is reached only by errors outside the per-order handlers, such as a null id
                // list or a failure creating a post-save scope; any ids after the failing one are
                // then not processed.
                strRtn += err.Message;
                LogEx.LogError(C.R("出库订单主单状态更新错误"));
                LogEx.LogError(err);

            }
            // Messages are concatenated with no separator, so two failures "X" and "Y" come back
            // as "XY".
            return strRtn;
        }
        #endregion

    }
}
