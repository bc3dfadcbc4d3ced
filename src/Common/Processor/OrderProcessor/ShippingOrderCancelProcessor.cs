/*
 * Cancels a sales outbound order as the Cancelled step of the outbound flow. A status-check
 * override rejects orders that are part-handed or past a per-owner limit. The cancel step changes
 * line, stockup, header and process-row status only for an order still at New. It then always
 * flags the header as cancelled, and may update UDF data, cancel a linked appointment through the
 * external appointment client, and register cancel and OMS status messages. All writes go through
 * the base processor's repo, each entity getting AutoFillModelData just before its update.
 */
using SCM.Message.DTO;
using SCM.WMS7.DTO.Other;
using System;
using System.Linq;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Monitor;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 销售出库单取消操作
    /// </summary>
    public class ShippingOrderCancelProcessor : OutboundFlowAbstratorProcessor, ICancelProcessor
    {
        /// <summary>
        /// Resolves collaborators from the work context; the step manager is built for the
        /// ProcessStepManager.OT kind and is fed the process steps that ProcessShippingProcess
        /// writes back.
        /// </summary>
        public ShippingOrderCancelProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            this._function = unity.Resolve<OutboundFunction>();
            this.shippingOrderProcessService = unity.Resolve<IShippingOrderProcessService>();
            this.stepManager = new ProcessStepManager(ProcessStepManager.OT, unity);
            this.messageTool = unity.Resolve<MessageTool>();
        }

        /// <summary>
        /// Registered with the process-step list in ProcessShippingProcess before the same manager
        /// builds the non-JSON operation-flow text there.
        /// </summary>
        private ProcessStepManager stepManager;
        private MessageTool messageTool;
        private OutboundFunction _function;
        private IShippingOrderProcessService shippingOrderProcessService;

        /// <summary>
        /// Step code this processor reports; it is also the key under which ProcessShippingProcess
        /// registers the step list.
        /// </summary>
        public override int Step => OrderOptionStep.Cancelled;

        protected override void Processor()
        {
        }

        // The cancel step of the flow (Cancel runs it), not a private method the flow never calls.
        protected override void CancelProcessor()
        {
            // Only this first call depends on the order still being New, so the cancel flag, UDF,
            // appointment and message steps after it run even when the status updates were
            // skipped.
            UpdateShippingOrderDetailStatus();       //修改详细信息状态为取消完毕
            UpdateShippingOrder();                     //修改订单状态为取消
            UpdateShippingUdf();                  //修改UDF信息
            CancelAppointment();                  //取消预约
            WriteMessage();                      //写消息文件
        }

        protected override void UpdateOrderInfo()
        {

        }

        /// <summary>
        /// The cancel step sets the header's status itself (ProcessShippingOrderStatus); the status the lines give
        /// would be New for an order whose lines are all cancelled, so the header keeps the one it was given.
        /// </summary>
        protected override int? GetShippingOrderStatus()
        {
            return Order.ORDER_STATUS_SC;
        }

        /// <summary>
        /// 检查订单 针对订单进行校验
        /// </summary>
        protected override void CheckShippingOrderStatus()
        {
            // Every check here, the base check included, is skipped when aiqc.IsCheckOrderStatus
            // is false.
            if (!aiqc.IsCheckOrderStatus)
            {
                return;
            }
            base.CheckShippingOrderStatus();
            // Status codes are compared as ordered numbers, so any status at or above PartHands
            // throws.
            if (this.Order.ORDER_STATUS_SC >= OrderStatus.PartHands)
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000084"), Order.SHIPPING_ORDER_ID));
            }
            // Optional per-owner ceiling from setting SYS-10023: when set, a higher status throws,
            // e.g. a value of 30 rejects status 40 but allows 30; a non-numeric value makes
            // int.Parse throw FormatException.
            string strInDelivery = CacheSysSetting.GetSettingValue(this.unity, "SYS-10023", Order.OWNER_ID);
            if (!string.IsNullOrWhiteSpace(strInDelivery) && Order.ORDER_STATUS_SC > int.Parse(strInDelivery))
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000085"), Order.SHIPPING_ORDER_ID));
            }
        }

        /// <summary>
        /// 修改详细信息状态
        /// </summary>
        private void UpdateShippingOrderDetailStatus()
        {
            //---------订单状态为“新建”才能取消
            if (Order.ORDER_STATUS_SC != OrderStatus.New)
            {
                // Leaves lines, stockups, header status and process rows untouched, while
                // CancelProcessor goes on with its later steps.
                return;
            }
            // With process-list checking on, a completed Wave step also leaves everything
            // untouched here; with it off, waved orders are changed too.
            if (aiqc.IsCheckProcessList)
            {
                //---------如果有波次，禁止取消
                if (AllProcess.Any(n => n.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave && n.PROCESS_STATUS == ProcessStatus.Complete))
                {
                    return;
                }
            }

            // Stockups are closed and lines cancelled before the header is set to Cancelled, and
            // the process rows are rewritten last.
            ProcessShippingStockups();
            ProcessShippingOrderDetails();
            ProcessShippingOrderStatus();
            ProcessShippingProcess();
        }

        /// <summary>
        /// 处理销售出库表
        /// </summary>
        private void ProcessShippingOrderStatus()
        {
            // UpdateShippingOrder saves this same Order object again afterwards, adding the cancel
            // flag and reason.
            Order.ORDER_STATUS_SC = CommonStatus.Cancelled;
            new BaseService().AutoFillModelData(Order);
            repo.Update(Order);
        }

        /// <summary>
        /// 处理销售出库流程表
        /// </summary>
        private void ProcessShippingProcess()
        {
            foreach (var item in AllProcess)
            {
                // Rows whose step code is Cancelled or New are marked Complete, keeping any real
                // begin and end time and filling a missing or MinValue one with now; every other
                // row is reset to New with both times cleared.
                if (item.EXECUTE_OPSTEP_SC == CommonStatus.Cancelled || item.EXECUTE_OPSTEP_SC == CommonStatus.New)
                {
                    item.PROCESS_STATUS = ProcessStatus.Complete;
                    item.EXECUTE_B_DATE = item.EXECUTE_B_DATE == null || item.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : item.EXECUTE_B_DATE;
                    item.EXECUTE_E_DATE = item.EXECUTE_E_DATE == null || item.EXECUTE_E_DATE == DateTime.MinValue ? DateTime.Now : item.EXECUTE_E_DATE;
                }
                else
                {
                    item.PROCESS_STATUS = ProcessStatus.New;
                    item.EXECUTE_B_DATE = null;
                    item.EXECUTE_E_DATE = null;
                }
                new BaseService().AutoFillModelData(item);
                repo.Update(item);
            }

            // This row's step code, status and description drive the operation-flow update below.
            var process = Process;
            // Registers every process row as description, step code and sequence, with a missing
            // SEQ_NO counted as 0.
            stepManager.Register(this.Step, AllProcess.Select(n => new ProcessStatusList()
            {
                Descr = n.EXECUTE_OPSTEP_DESCR,
                Status = n.EXECUTE_OPSTEP_SC,
                SeqNo = n.SEQ_NO ?? 0
            }).ToList());

            // The flow is stored either as JSON or as step names joined by -->; e.g. "A-->B-->"
            // splits to two entries, the empty piece being dropped.
            if (StringExtensions.IsJson(OrderProcess.ORDER_OPERATION_FLOW))
            {
                OrderProcess.ORDER_OPERATION_FLOW = CommonMethod.JsonGenerateOperationFlowStatus(OrderProcess.ORDER_OPERATION_FLOW
                    , process.EXECUTE_OPSTEP_SC, process.PROCESS_STATUS);
            }
            else
            {
                OrderProcess.ORDER_OPERATION_FLOW = stepManager.GenerateOperationFlowStatus(Order.SHIPPING_ORDER_ID, OrderProcess.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }
                    , StringSplitOptions.RemoveEmptyEntries).ToList(), process.PROCESS_STATUS, process.EXECUTE_OPSTEP_DESCR);
            }
            new BaseService().AutoFillModelData(OrderProcess);
            repo.Update(OrderProcess);
        }

        /// <summary>
        /// 修改订单明细表状态
        /// </summary>
        private void ProcessShippingOrderDetails()
        {
            // Every line is cancelled, whatever its current status.
            foreach (var dl in AllDetails)
            {
                dl.ORDER_STATUS_SC = CommonStatus.Cancelled;
                new BaseService().AutoFillModelData(dl);
                repo.Update(dl);
            }
        }

        /// <summary>
        /// 处理库存进度表状态
        /// </summary>
        private void ProcessShippingStockups()
        {
            // Stockup rows get OrderStockupStatus.Closed rather than a cancelled status.
            foreach (var item in StockupDetails)
            {
                item.STOCKUP_STATUS_SC = OrderStockupStatus.Closed;
                new BaseService().AutoFillModelData(item);
                repo.Update(item);
            }
        }

        /// <summary>
        /// 修改订单表
        /// </summary>
        private void UpdateShippingOrder()
        {
            // IS_CANCEL is set on every run of the cancel step, unlike the status change, which
            // needs a New order.
            Order.IS_CANCEL = "Y";
            shippingOrderProcessService.ProhibitShippingAllowed(Order.SHIPPING_ORDER_ID);
            // Reason and user are overwritten only when the caller supplied OperateInfo; otherwise
            // the stored values stay.
            if (aiqc.OperateInfo != null)
            {
                Order.ORDER_CANCELLATION_REASON = aiqc.OperateInfo.Reason;
                Order.ORDER_CANCELLED_BY = aiqc.OperateInfo.UserId;
            }
            new BaseService().AutoFillModelData(Order);
            repo.Update(Order);

            // These base calls, the last with the Cancelled step, follow only after the header is
            // saved.
            base.Operation();
            base.InterceptOrder(false, OrderOptionStep.Cancelled);
        }

        /// <summary>
        /// 修改UDF信息
        /// </summary>
        private void UpdateShippingUdf()
        {
            // Without a pick UDF setting the UDF row is left as it is.
            if (aiqc.PickUdfSetting == null)
            {
                return;
            }
            shipping_udf _udf = GetUdf();
            // The setting is applied to the UDF row with the SO_ prefix before it is saved.
            _udf.Extend(aiqc.PickUdfSetting, "SO_");
            new BaseService().AutoFillModelData(_udf);
            repo.Update(_udf);
        }

        /// <summary>
        /// 取消预约
        /// </summary>
        private void CancelAppointment()
        {
            // Orders without an appointment id skip the external call.
            if (string.IsNullOrEmpty(Order.APPOINTMENT_ORDER_ID))
            {
                return;
            }
            // Any exception from the appointment client is caught and only logged, so the cancel
            // step goes on to WriteMessage.
            try
            {
                var instance = SCMAMSClinet.GetInstance();
                BatchArgs args = new BatchArgs();
                // A one-item batch is sent, so only the first result is inspected.
                args.Ids = new string[] { Order.APPOINTMENT_ORDER_ID };
                BatchResult ba = instance.CancelAppointmentOrder(args);
                // A null or empty reply is logged and the method returns.
                if (ba == null || ba.Result == null || ba.Result.Count == 0)
                {
                    LogEx.LogInfo(C.R("OutboundInfoService_000074"));
                    return;
                }
                var result = ba.Result.First();
                if (!result.Type)
                {
                    LogEx.LogInfo(C.R("OutboundInfoService_000075") + result.Message);
                }
            }
            catch (Exception e)
            {
                LogEx.LogError(C.R("CancelAppointment:" + Order?.SHIPPING_ORDER_ID + ":" + JsonConvert.JsonSerializer(e, false)));
                LogEx.LogInfo(C.R("OutboundInfoService_000076") + e.Message);
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        public void SendMessage(IWmsWorkContext unity)
        {
            MultiTaskFactory.RunTask(unity, (u) =>
            {
            });
        }

        /// <summary>
        /// 写消息文件
        /// </summary>
        private void WriteMessage()
        {
            shipping_transport transport = GetTransport();  //运输信息表
            shipping_trade_partner parter = GetParter();    //相关参与方信息表
            shipping_udf udf = GetUdf();                    //UDF信息表

            //registed for isomp
            ShippingOrderQueryDTO order =
                WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderQueryDTO>(Order);
            // Transport, partner and UDF data are mapped onto the same DTO after the header, so
            // where they map the same member the later source's value is the one kept.
            WmsAutoMapper.Mapper.Map(transport, order);
            WmsAutoMapper.Mapper.Map(parter, order);
            WmsAutoMapper.Mapper.Map(udf, order);
            // The event code is registered before IsRegisterPostStandardEventLog is read, and the
            // log is saved only when that flag is true.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL);
            if (messageTool.IsRegisterPostStandardEventLog)
            {
                messageTool.SaveStandardPostEventLog(order, Order.SHIPPING_ORDER_ID);
            }

            // The OMS status update happens only when aiqc.IsOmsSyncStatus is set, the order came
            // from FromOms and it has an outbound id.
            if (aiqc.IsOmsSyncStatus && order.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(order.OUTBOUND_ID))
            {
                string groupId = _function.GetShippingOrderOMSStatusGroup(unity, order.SHIPPING_ORDER_ID);
                // A second code is registered on the same tool, and the registration flag is read
                // again for it.
                messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OMS_ORDER_STATUS_UPDATE);
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                if (messageTool.IsRegisterPostStandardEventLog)
                {
                    // Positional payload of fixed values SHIPPING, 30 and O, the outbound id, the
                    // order's status, the logged-in user id, an empty entry and the order id,
                    // saved under the outbound id and the OMS group.
                    messageTool.SaveStandardPostEventLog(new List<string>()
                    {
                        "SHIPPING",
                        "30",
                        order.OUTBOUND_ID,
                        order.ORDER_STATUS_SC.ToString(),
                        "O",
                        user.UserID,
                        "",
                        order.SHIPPING_ORDER_ID
                    }, order.OUTBOUND_ID, groupId, "OMS");
                }
            }

        }
    }
}
