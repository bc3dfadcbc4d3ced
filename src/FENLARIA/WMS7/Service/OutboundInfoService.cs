/*
 * Cancels a batch of shipping orders by id inside one unit of work. For each order it takes a
 * per-order lock, reloads the order, optionally checks whether it may still be cancelled, and then
 * marks it cancelled. It also notifies the appointment service and records standard post events,
 * including an order-status event for orders that came from OMS. Every rejected or failed order
 * adds text to the returned message. The shared unit of work is committed, and queued messages are
 * sent, only when that message stays empty, so one problem order keeps the whole batch from being
 * saved.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using AutoMapper;
using Autofac;
using Quantum.Framework.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using FENLARIA.WMS7.Service.Common.ModelSplitPage;
using FENLARIA.WMS7.Service.Common.ModelSplitPage.EFEx;
using FENLARIA.WMS7.DTO;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTO.Other;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.EFEx;
using FENLARIA.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using FENLARIA.WMS7.Service.FileData;
using System.Threading;
using FENLARIA.WMS7.DTO.Common;
using FENLARIA.WMS7.Service.Tools;
using NewQuantum.Framework.Utility;
using FENLARIA.WMS7.Proxy.ThirdParty;
using FENLARIA.WMS7.DTO.Query;
using FENLARIA.WMS7.Model;
using FENLARIA.WMS7.Service.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using System.ServiceModel;
using FENLARIA.WMS7.Service.Report;
using FENLARIA.WMS7.Service.Cache;
using FENLARIA.WMS7.Service.PhvsService;
using FENLARIA.WMS7.Service.BaseInfo;
using FENLARIA.WMS7.Service.Config;
using FENLARIA.WMS7.Service.Outbound.ShippingOrderOperation;
using FENLARIA.WMS7.Service.TMS;
using Quantum.FrameWorkCore.ConfigEx;
using FENLARIA.WMS7.Service.WMS;
using FENLARIA.WMS7.Service.PreAllocation;
using FENLARIA.WMS7.Service.OutboundHandheld;
using FENLARIA.WMS7.Service.Interface.Outbound;
using FENLARIA.WMS7.Proxy.ApiDataDTO;
using FENLARIA.WMS7.Proxy.Allocation;
using FENLARIA.WMS7.Proxy.QueryDTO;
using FunctionStatusProxyService;
using FENLARIA.WMS7.Service.Generate.IService;
using FENLARIA.WMS7.Service.Generate;
using FENLARIA.WMS7.Proxy.ThirdPary.SCMPSC;
using FENLARIA.WMS7.Proxy.ThirdPary.SCMPSC.DTO;
using SCM.WMS7.DTO;

namespace FENLARIA.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 订单取消
        /// </summary>
        ///Key(string)：发运单号，Value(object[])
        ///<param name="keyValues">keyvalue的值，发运单号、收货人、经销商ID、0/1。发运单号为必填字段</param>
        /// <param name="isCheck">true，校验订单是否已经取消、关闭、超过备货阶段、或者是否超过配置允许取消状态，false则不校验。默认值为true</param>
        /// <param name="unity">当前执行用户</param>
        /// <param name="shippingOrderUdfEditDTO">发运单自定义dto</param>
        /// <param name="operateInfo">操作人信息</param>
        /// <param name="isCheckProcessList">是否检查流程完成</param>
        /// <param name="isOmsSyncStatus">是否同步oms状态</param> 
        /// <returns>string</returns>
        public string CancelOrder(List<object[]> keyValues, IWmsWorkContext unity, bool isCheck = true, ShippingOrderUdfEditDTO shippingOrderUdfEditDTO=null,OperateInfo operateInfo=null,bool isCheckProcessList=false, bool isOmsSyncStatus=true)
        {
            // Accumulates one entry per skipped or failed order; an empty result means the batch
            // was committed.
            string returnMessage = string.Empty;
            // Each collaborator is resolved from the same work context, so they all share the unit
            // of work that is committed at the end.
            CrudRepository<shipping_order> crud = unity.Resolve<CrudRepository<shipping_order>>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            UnitOfWorkWrap<scmwmsContext> uowWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            OutboundCommonMethod outboundMethod = unity.Resolve<OutboundCommonMethod>();
            CrudRepositoryBase cRepositoryB = unity.Resolve<CrudRepositoryBase>();
            OutboundFunction outboundFun = unity.Resolve<OutboundFunction>();
            MessageTool messageTool = unity.Resolve<MessageTool>();
            IShippingOrderProcessService szProcessServ = unity.Resolve<IShippingOrderProcessService>();
            var dictProcess = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity);
            // The login user's UserID is reused in the OMS status payload near the end of the
            // loop.
            DTO_LOGIN_USER_INFO userInfo = UserSession.UserContext.GetLoginUser();
            string userId = UserSession.UserContext.GetUserSessionID();
            // An empty list returns an empty string without querying or committing anything.
            if (keyValues.Count > 0 && keyValues[0].Length >= 1)
            {
                // Only element 0 (the shipping order id) of each array is read here; the other
                // positions are ignored by this method.
                List<string> shippingids = keyValues.Select(s => s[0].ToString()).ToList();
                // Ids that match no order are simply absent from the result and produce no
                // message; duplicate ids still yield a single order each.
                List<shipping_order> shippingOrderModels = crud.GetByQuery(q => shippingids.Contains(q.SHIPPING_ORDER_ID), true, false);
                foreach (var shippingOrdermodel in shippingOrderModels)
                {
                    // The lock is declared with using inside the loop body, so it is released at
                    // the end of each order's iteration, before the next order is locked.
                    using var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrdermodel.SHIPPING_ORDER_ID);
                    quantumLock.SetExpireTime(1800000);
                    quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                    // 加锁
                    quantumLock.Lock();
                    // Publishes which operation holds the lock, cached under the order id for the
                    // lock's expiry in seconds.
                    unity.Resolve<CacheManagerEx>().Set<string>(new string[] { "ShippingOrderProcessingDescr", shippingOrdermodel.SHIPPING_ORDER_ID }, "CancelOrder", quantumLock.ExpireSecondTime);

                    //重载订单信息， 获取最新的值（跟踪新增的发运单流程并不是固定的，可能会导致重载之前patch进来的发运单；并出现主键冲突）
                    cRepositoryB.Reload(shippingOrdermodel);

                    // When isCheck is false, all four guards are bypassed and even cancelled,
                    // closed or advanced orders go through the cancel steps.
                    if (isCheck)
                    {
                        if (shippingOrdermodel.ORDER_STATUS_SC == CommonStatus.Cancelled)
                        {
                            returnMessage += string.Format(C.R("OutboundInfoService_000082"), shippingOrdermodel.SHIPPING_ORDER_ID);
                            // Every continue below leaves text in returnMessage, which later
                            // prevents the commit for the whole batch, not just this order.
                            continue;
                        }
                        else if (shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                        {
                            returnMessage += string.Format(C.R("OutboundInfoService_000083"), shippingOrdermodel.SHIPPING_ORDER_ID);
                            continue;
                        }
                        else if (shippingOrdermodel.ORDER_STATUS_SC >= OrderStatus.PartHands)
                        {
                            // Any status at or above PartHands is rejected regardless of the
                            // configured limit checked next.
                            returnMessage += string.Format(C.R("OutboundInfoService_000084"), shippingOrdermodel.SHIPPING_ORDER_ID);
                            continue;
                        }

                        //检查当前配置文件设置的发运单允许取消的最大状态
                        owner_work_setting owner_work_setting = CacheMethod.GetSetting("SYS-10023", null, unity);
                        // A blank setting means no extra limit; otherwise the value is parsed as
                        // an integer status and orders above it are rejected. For example, a value
                        // of 20 rejects an order in status 30 but allows status 20.
                        if (!(string.IsNullOrWhiteSpace(owner_work_setting.VALUE)) && shippingOrdermodel.ORDER_STATUS_SC > int.Parse(owner_work_setting.VALUE))
                        {
                            returnMessage += string.Format(C.R("OutboundInfoService_000085"), shippingOrdermodel.SHIPPING_ORDER_ID);
                            continue;
                        }
                    }
                    // Exceptions from the cancel steps are caught per order, so the remaining
                    // orders are still processed, but the added message blocks the final commit.
                    try
                    {
                        List<shipping_process_list> processList = cRepositoryB.GetByQuery<shipping_process_list>(d => d.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID, true, false);
                        // Only when isCheckProcessList is true can a completed Wave step stop the
                        // status reset below; otherwise waveCompleted is always false.
                        var waveCompleted = isCheckProcessList && processList.Any(n => n.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave && n.PROCESS_STATUS == ProcessStatus.Complete);
                        // Only orders still in New status, and without a completed wave when that
                        // is checked, get their statuses and process rows rewritten. Orders in
                        // later allowed statuses skip this block and are only flagged IS_CANCEL
                        // below.
                        if (shippingOrdermodel.ORDER_STATUS_SC == OrderStatus.New && !waveCompleted)
                        {
                            //更新流程状态！订单取消成功
                            #region 取消发运单备料信息
                            foreach (var item in cRepositoryB.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID, true, false))
                            {
                                // Stock-up rows are closed by editing the loaded entities; no
                                // Update call is made for them here.
                                item.STOCKUP_STATUS_SC = OrderStockupStatus.Closed;
                            }
                            #endregion
                           
                            // Order details and the header are both set to Cancelled so that lines
                            // and header agree.
                            var sdSet = shippingOrdermodel.shipping_order_detail.ToList();
                            sdSet.ForEach(f=>{
                                f.ORDER_STATUS_SC=CommonStatus.Cancelled;
                            });
                            shippingOrdermodel.ORDER_STATUS_SC = CommonStatus.Cancelled;
                            foreach (var item in processList)
                            {
                                // Steps whose op-step code equals Cancelled or New are marked
                                // complete. Their start and end dates are kept unless null or
                                // DateTime.MinValue, in which case the current time is used. Every
                                // other step is reset to New with both dates cleared.
                                if (item.EXECUTE_OPSTEP_SC == CommonStatus.Cancelled || item.EXECUTE_OPSTEP_SC == CommonStatus.New)
                                {
                                    item.PROCESS_STATUS = ProcessStatus.Complete;
                                    item.EXECUTE_B_DATE = item.EXECUTE_B_DATE == null || item.EXECUTE_B_DATE.Value == DateTime.MinValue ? DateTime.Now : item.EXECUTE_B_DATE;
                                    item.EXECUTE_E_DATE = item.EXECUTE_E_DATE == null || item.EXECUTE_E_DATE.Value == DateTime.MinValue ? DateTime.Now : item.EXECUTE_E_DATE;
                                }
                                else
                                {
                                    item.PROCESS_STATUS = ProcessStatus.New;
                                    item.EXECUTE_B_DATE = null;
                                    item.EXECUTE_E_DATE = null;
                                }
                            }
                            // The operation-flow string is recomputed from the just-edited process
                            // list, so it must come after the loop above. It is skipped when no
                            // process header exists.
                            shipping_process processModel = cRepositoryB.Get<shipping_process>(p => p.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID);
                            if (processModel != null)
                                processModel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrdermodel.SHIPPING_ORDER_ID, processModel.ORDER_OPERATION_FLOW, processList);
                        }

                        // Without operateInfo, the cancellation reason and canceller fields keep
                        // their previous values.
                        if (operateInfo != null)
                        {
                            shippingOrdermodel.ORDER_CANCELLATION_REASON = operateInfo.Reason;
                            shippingOrdermodel.ORDER_CANCELLED_BY = operateInfo.UserId;
                        }
                        // IS_CANCEL is set for every order that reaches this point, including
                        // those that skipped the status reset above.
                        shippingOrdermodel.IS_CANCEL = "Y";

                        // 取消发运单时 调用订单管理-订单处理流程- 中的禁止配货逻辑 
                        szProcessServ.ProhibitShippingAllowed(shippingOrdermodel.SHIPPING_ORDER_ID);
                        //wave取消发运单后通知组波
                        AutoFillModelData(shippingOrdermodel);
                        // When the order belongs to a wave, the wave is flagged once as containing
                        // a cancelled order. The Update is skipped if the flag is already "Y" or
                        // the wave is not found.
                        if (!string.IsNullOrWhiteSpace(shippingOrdermodel.WAVE_ID))
                        {
                            wave waveModel = cRepositoryB.GetByID<wave>(shippingOrdermodel.WAVE_ID);
                            if (waveModel != null && waveModel.IS_EXISTS_CANCEL_ORDER != "Y")
                            {
                                waveModel.IS_EXISTS_CANCEL_ORDER = "Y";
                                AutoFillModelData(waveModel);
                                cRepositoryB.Update(waveModel);
                            }
                        }
                        // 记录订单操作日志
                        outboundMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, String.Empty,
                            "Outbound_000112", "{1}{2}", "BaseInfoService_000066,Outbound_000112", unity, uow);
                        //修改订单UDF信息（修改原因）
                        if (shippingOrderUdfEditDTO != null)
                        {
                            // The UDF row is overlaid with the supplied DTO's values and then
                            // re-stamped before its Update.
                            shipping_udf mshipping_udf = cRepositoryB.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID);
                            WmsAutoMapper.Extend(mshipping_udf, shippingOrderUdfEditDTO);
                            CommonMethod.AutoFillModelData(mshipping_udf, unity, true, true);
                            cRepositoryB.Update(mshipping_udf);
                        }

                        #region 【AMS call 取消接口】
                        // Failures of the appointment cancellation are only logged and never added
                        // to returnMessage, so they do not block the commit.
                        try
                        {
                            // Orders without an appointment id make no remote call.
                            if (!string.IsNullOrEmpty(shippingOrdermodel.APPOINTMENT_ORDER_ID))
                            {
                                var proxy = SCMAMSClinet.GetInstance();
                                BatchArgs batchArgs = new BatchArgs()
                                {
                                    Ids = new string[] { shippingOrdermodel.APPOINTMENT_ORDER_ID }
                                };
                                var result = proxy.CancelAppointmentOrder(batchArgs);
                                // Only the first result entry is inspected; a null or empty
                                // response is logged as a separate case from a result whose Type
                                // is false.
                                if (result == null || result.Result == null || result.Result.Count == 0)
                                {
                                    LogEx.LogInfo(C.R("OutboundInfoService_000074"));
                                }
                                else
                                {
                                    var outModel = result.Result.First();
                                    if (!outModel.Type)
                                    {
                                        LogEx.LogInfo(C.R("OutboundInfoService_000075") + outModel.Message);
                                    }
                                }
                            }
                        }
                        catch (Exception _ex)
                        {
                            LogEx.LogInfo(C.R("OutboundInfoService_000076") + _ex.Message);
                        }
                        #endregion
                    }
                    catch (Exception err)
                    {
                        // The order id, two resource texts and the exception message are
                        // concatenated; the code after this catch still runs for the failed order.
                        returnMessage += shippingOrdermodel.SHIPPING_ORDER_ID + C.R("OutboundInfoService_000086") + C.R("OutboundInfoService_000081") + ";" + err.Message;
                    }
                    // These reads run for every order that passed the guards, whether or not the
                    // try block succeeded.
                    shipping_transport shippingTransportModel = cRepositoryB.GetByID<shipping_transport>(shippingOrdermodel.SHIPPING_ORDER_ID);
                    shipping_trade_partner shippingTradePartnerModel = cRepositoryB.GetByID<shipping_trade_partner>(shippingOrdermodel.SHIPPING_ORDER_ID);
                    shipping_udf shippingUdfModel = cRepositoryB.GetByID<shipping_udf>(shippingOrdermodel.SHIPPING_ORDER_ID);
                    // Maps the order first, then overlays transport, trade-partner and UDF rows
                    // onto the same DTO, so a later map overwrites any member an earlier one set.
                    var shippingOrderDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderQueryDTO>(shippingOrdermodel);
                    WmsAutoMapper.Mapper.Map(shippingTransportModel, shippingOrderDTO);
                    WmsAutoMapper.Mapper.Map(shippingTradePartnerModel, shippingOrderDTO);
                    WmsAutoMapper.Mapper.Map(shippingUdfModel, shippingOrderDTO);
                    // Registering the event code sets IsRegisterPostStandardEventLog, which
                    // decides whether the cancel event is saved.
                    messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL);
                    if (messageTool.IsRegisterPostStandardEventLog)
                    {
                        messageTool.SaveStandardPostEventLog(shippingOrderDTO, shippingOrdermodel.SHIPPING_ORDER_ID);
                    }
                    //同步取消状态给oms
                    if (isOmsSyncStatus && shippingOrderDTO.ORDER_FROM_SC== "FromOms" && !string.IsNullOrEmpty(shippingOrderDTO.OUTBOUND_ID))
                    {
                        //处理同步oms订单状态组
                        string oMSstatusGroup = outboundFun.GetShippingOrderOMSStatusGroup(unity, shippingOrderDTO.SHIPPING_ORDER_ID);
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OMS_ORDER_STATUS_UPDATE);
                        if (messageTool.IsRegisterPostStandardEventLog)
                        {
                            // The eight entries are positional and are sent in this exact order.
                            // The status is the order's current ORDER_STATUS_SC, which is
                            // Cancelled only if the New-status branch ran.
                            List<String> datalist = new List<String>();
                            datalist.Add("SHIPPING");
                            datalist.Add("30");
                            datalist.Add(shippingOrderDTO.OUTBOUND_ID);
                            datalist.Add(shippingOrderDTO.ORDER_STATUS_SC.ToString());
                            datalist.Add("O");
                            datalist.Add(userInfo.UserID);
                            datalist.Add("");
                            datalist.Add(shippingOrderDTO.SHIPPING_ORDER_ID);
                            messageTool.SaveStandardPostEventLog(datalist, shippingOrderDTO.OUTBOUND_ID,oMSstatusGroup, "OMS");
                        }
                    }
                }
                // Any entry in returnMessage, from a guard or from a caught exception, discards
                // the changes of the entire batch.
                if (string.IsNullOrEmpty(returnMessage))
                {
                    // Messages are sent only after a successful commit; nothing here calls
                    // SendMessage when the commit is skipped.
                    uowWrap.Commit();
                    global::SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon.SendMessage(unity);
                }

            }
            // An empty string signals full success; otherwise the caller gets every order's
            // rejection or error text concatenated.
            return returnMessage;
        }
    }
}
