/*
 * Shared base for the executors that move one batch of shipping orders to a new status. The
 * constructor opens a separate work-context scope from the caller's context, resolves the unit of
 * work and outbound helpers from it, and loads the batch's orders and related rows once into
 * relatedDataInfo. A subclass checks each order with CheckOrderIsExsits and CheckOrderIsValidity,
 * runs its change inside Commit, and then calls InsertOperation, InsertEventLog and
 * InsertOMSOrderStatusUpdateEventLog, which read the preloaded related rows. Messages name the
 * target status through executeInfo.ExecuteOpStepCode, looked up with updatedStatus as text.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Search;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public abstract partial class ShippingOrderStatusUpdateBaseExecutor
    {
        protected ShippingOrderExecuteInfo executeInfo;
        protected ShippingOrderDataInfo dataInfo;
        /// <summary>
        /// Orders, details, transport, trade partner and user-defined rows for this batch's ids.
        /// They are loaded once in the constructor and then searched in memory for each order.
        /// </summary>
        protected ShippingOrderRelatedDataInfo relatedDataInfo;
        protected WHConfigQueryDTO currentWasehouse;
        protected IWorkContextScope unityContainerScope;
        protected UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        protected OutboundCommonMethod commonMethod;
        protected OutboundFunction function;
        /// <summary>
        /// Target status for every order of the batch, copied from executeInfo.
        /// </summary>
        protected int updatedStatus;
        protected bool CheckFailed;

        /// <summary>
        /// The executor works in a scope of its own, made from the caller's work context.
        /// </summary>
        protected ShippingOrderStatusUpdateBaseExecutor(ShippingOrderExecuteInfo executeInfo, ShippingOrderDataInfo dataInfo)
        {
            this.executeInfo = executeInfo;
            this.dataInfo = dataInfo;
            this.currentWasehouse = executeInfo.CurrentWareHouse;
            this.updatedStatus = executeInfo.UpdatedShippingOrderStatus;
            // The scope must be created before the resolves below, because unityContainer reads
            // its work context from this scope. The Sql executor disposes it at the end of
            // Execute.
            this.unityContainerScope = executeInfo.UnityContainer.CreateScopeWithWorkContextForNewTask();
            this.unitOfWork = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            this.commonMethod = unityContainer.Resolve<OutboundCommonMethod>();
            this.function = unityContainer.Resolve<OutboundFunction>();
            // Loaded with this executor's unitOfWork, the same one that Commit saves and wraps in
            // a transaction.
            this.relatedDataInfo = new ShippingOrderRelatedDataInfo(dataInfo.ShippingOrderIds, unitOfWork);
        }

        /// <summary>
        /// Work context of this executor's own scope, not the caller's one. It is null if the
        /// scope's context is not an IWmsWorkContext.
        /// </summary>
        protected IWmsWorkContext unityContainer
        {
            get 
            {
                return unityContainerScope.WorkContext as IWmsWorkContext;
            }
        }

        /// <summary>
        /// Sets the logical login user from executeInfo. The Sql executor calls this at the start
        /// of Execute, which the runner runs inside a task.
        /// </summary>
        public virtual void UserLogin()
        {
            CommonMethod.SetLogicalLoginUser(executeInfo.User, executeInfo.UserSessionID);
        }

        /// <summary>
        /// Fails with a message when the order was not found in the list preloaded for this batch.
        /// </summary>
        protected virtual bool CheckOrderIsExsits(string orderId, shipping_order order, ref string errorMessage)
        {
            if (order == null)
            {
                errorMessage = BuildErrorMessage(orderId, C.R("ShippingOrderStatusUpdateProcessor_Executor_000001"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The order's status must appear in executeInfo.ShippingOrderStatusCode, because the
        /// Chinese and English descriptions are read straight from the first match.
        /// </summary>
        protected virtual ShippingOrderUpdateResult BuildShippingResult(shipping_order order)
        {
            return new ShippingOrderUpdateResult()
            {
                SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                STATUS_CODE = order.ORDER_STATUS_SC.ToString(),
                CHN_STATUS = executeInfo.ShippingOrderStatusCode.FirstOrDefault(f => f.SYS_CODE == order.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_CH,
                STATUS = executeInfo.ShippingOrderStatusCode.FirstOrDefault(f => f.SYS_CODE == order.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_EN,
                TOTAL_ALLOCATED_QTY = order.TOTAL_ALLOCATED_QTY.ToString(),
                TOTAL_ORDER_QTY = order.TOTAL_ORDER_QTY.ToString(),
                TOTAL_PICKED_QTY = order.TOTAL_PICKED_QTY.ToString(),
                TOTAL_SHIPPED_QTY = order.TOTAL_SHIPPED_QTY.ToString(),
                IS_OK = true,
                MESSAGE = BuildSucceedMessage(order.SHIPPING_ORDER_ID)
            };
        }

        /// <summary>
        /// The rules are checked in this order: a cancelled order may only be closed; a closed
        /// order can never change; cancelling fails once anything has shipped; and any
        /// preallocated, allocated or picked quantity blocks every change. Example: a cancelled
        /// order with target Closed passes the first rule, skips the cancel rule, and is valid only
        /// if all three quantities are zero. The first rule that fails sets errorMessage and
        /// returns false.
        /// </summary>
        protected virtual bool CheckOrderIsValidity(string orderId, shipping_order order, ref string errorMessage)
        {
            if (order.ORDER_STATUS_SC == CommonStatus.Cancelled && updatedStatus!=CommonStatus.Closed)
            {
                errorMessage = BuildErrorMessage(order.SHIPPING_ORDER_ID, C.R("ShippingOrderStatusUpdateProcessor_Executor_000002"));
                return false;
            }

            switch (order.ORDER_STATUS_SC)
            {
                case CommonStatus.Closed:
                    errorMessage = BuildErrorMessage(order.SHIPPING_ORDER_ID, C.R("ShippingOrderStatusUpdateProcessor_Executor_000003"));
                    return false;
                default:
                    break;
            }

            if (updatedStatus == CommonStatus.Cancelled)
            {
                if (order.TOTAL_SHIPPED_QTY > 0)
                {
                    errorMessage = BuildErrorMessage(order.SHIPPING_ORDER_ID, C.R("ShippingOrderStatusUpdateProcessor_Executor_000004"));
                    return false;
                }
            }

            if (order.TOTAL_PREALLOCATED_QTY > 0 || order.TOTAL_ALLOCATED_QTY > 0 || order.TOTAL_PICKED_QTY > 0)
            {
                errorMessage = BuildErrorMessage(order.SHIPPING_ORDER_ID, C.R("ShippingOrderStatusUpdateProcessor_Executor_000005"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the prefix text, the order id, a comma, the name of the target status step, a
        /// label, a colon and then the message. ExecuteOpStepCode must contain updatedStatus as
        /// text, or the dictionary lookup throws.
        /// </summary>
        protected virtual string BuildErrorMessage(string orderId,string message)
        {
            return string.Format("{0}{1},{2} {3}:{4}",
                                        C.R("Processor_000069"),
                                        orderId,
                                        executeInfo.ExecuteOpStepCode[updatedStatus.ToString()],
                                        C.R("ShippingOrderStatusUpdateProcessor_Executor_000006"),
                                        message);
        }

        protected virtual string BuildSucceedMessage(string orderId)
        {
            // Placeholder {3} comes first, so the same prefix text as in the error message leads.
            // It is followed by the order id, the step name and the success text.
            return string.Format("{3}{0},{1} {2}",
                                        orderId,
                                        executeInfo.ExecuteOpStepCode[updatedStatus.ToString()],
                                        C.R("Processor_BillingVoucher_000011"),
                                        C.R("Processor_000069"));
        }

        /// <summary>
        /// Runs action and saves the unit of work inside one ReadCommitted transaction on its
        /// DbContext. Any exception rolls the transaction back and is passed on only as its message
        /// to errorAction. It is not rethrown, so a loop over orders carries on with the next one.
        /// </summary>
        protected void Commit(Action action,Action<string> errorAction)
        {
            using (var trans = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    action();
                    // Saving must come before trans.Commit so that the changes are written inside
                    // the transaction.
                    unitOfWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    errorAction(ex.Message);
                }
            }
        }

        protected void InsertOperation(string orderId)
        {
            // Records an operation entry for the order, named after the target status step,
            // through this executor's context and unit of work.
            commonMethod.ShippingOrderOperationNew(orderId, string.Empty, "Outbound_000112",
                                                    "{1}" + executeInfo.ExecuteOpStepCode[updatedStatus.ToString()],
                                                    "ShippingOrderStatusUpdateProcessor_Executor_000007",
                                                    unityContainer, unitOfWork);
        }

        protected void InsertEventLog(shipping_order order)
        {

            ShippingOrderEditDTO shippingDto = CommonMethod.MapData<shipping_order, ShippingOrderEditDTO>(order, new ShippingOrderEditDTO());
            var shippingTransport = relatedDataInfo.ShippingTransportList.FirstOrDefault(t=>t.SHIPPING_ORDER_ID==order.SHIPPING_ORDER_ID);
            var shippingTradePartner = relatedDataInfo.ShippingTradePartnerList.FirstOrDefault(t => t.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            var shippingUdf = relatedDataInfo.ShippingUdfList.FirstOrDefault(u=>u.SHIPPING_ORDER_ID==order.SHIPPING_ORDER_ID);
            // The transport, trade partner and user-defined records, when present, are mapped in
            // this order onto the same DTO.
            if (shippingTransport != null)
            {
                WmsAutoMapper.Mapper.Map(shippingTransport, shippingDto);
            }
            if (shippingTradePartner != null)
            {
                WmsAutoMapper.Mapper.Map(shippingTradePartner, shippingDto);
            }
            if(shippingUdf != null)
            {
                WmsAutoMapper.Mapper.Map(shippingUdf, shippingDto);
            }
            // Detail lines are added only once the order's status code is Shipped or higher.
            if(order.ORDER_STATUS_SC >= OrderStatus.Shipped)
            {
                var sourceList = relatedDataInfo.ShippingOrderDetailList.Where(d => d.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                shippingDto.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(sourceList);
            }
            // The DTO is fully built before the task starts. The task gets its own work context,
            // taskUnity, which is used only to look up the warehouse for the log.
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS",
                                         C.R("ShippingOrderStatusUpdateProcessor_Executor_000008"),
                                         JsonConvert.JsonSerializer(shippingDto, false), 
                                         executeInfo.User, 
                                         executeInfo.UserSessionID, null, null, 
                                         null, null, 
                                         CommonMethod.GetWh(taskUnity));
            });
        }

        protected void InsertOMSOrderStatusUpdateEventLog(shipping_order order)
        {
            // Only orders from OMS that carry an OUTBOUND_ID get these logs.
            if(order.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(order.OUTBOUND_ID))
            {
                // The status group, the related rows and the API sync flag are read on this
                // executor's context before the task starts, so the task needs its own context
                // only for the warehouse.
                string group = function.GetShippingOrderOMSStatusGroup(unityContainer, order.SHIPPING_ORDER_ID);
                var orderTransport = relatedDataInfo.ShippingTransportList.FirstOrDefault(t => t.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                var orderTradePartner = relatedDataInfo.ShippingTradePartnerList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                var orderudf = relatedDataInfo.ShippingUdfList.FirstOrDefault(u => u.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);

                var isApiSyncTransData = CommonMethod.IsApiSyncTransData(unityContainer, order.OWNER_ID);

                // Writes two OMS event logs: first a list of fields in a fixed order, then a
                // message DTO built from the order and its related rows.
                ScopedTask.Run(taskUnity =>
                {
                    var listLog = new List<string>();
                    listLog.Add("SHIPPING");
                    listLog.Add("30");
                    listLog.Add(order.OUTBOUND_ID);
                    // The order's status is read when the task runs. The Sql executor sets the new
                    // status on the order before it calls this method.
                    listLog.Add(order.ORDER_STATUS_SC.ToString());
                    listLog.Add("O");
                    listLog.Add(executeInfo.UserSessionID);
                    listLog.Add("");
                    listLog.Add("");
                    listLog.Add(isApiSyncTransData.ToString());
                    listLog.Add(order.SHIPPING_ORDER_ID);
                    MessageTool.SaveEventLog("OMS",
                                             C.R("OMS订单状态更新"),
                                             JsonConvert.JsonSerializer(listLog,false),
                                             executeInfo.User,
                                             executeInfo.UserSessionID,
                                             null,null,
                                             group,
                                             order.OUTBOUND_ID,
                                             CommonMethod.GetWh(taskUnity),
                                             true);

                    var messageObject = new ShippingOrderMessageDTO();
                    WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderMessageDTO>(order, messageObject);
                    if(orderTransport != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderMessageDTO>(orderTransport, messageObject);
                    }
                    if(orderTradePartner != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderMessageDTO>(orderTradePartner, messageObject);
                    }
                    if(orderudf != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderMessageDTO>(orderudf, messageObject);
                    }
                    // These fixed values overwrite whatever the mapping put in these fields.
                    messageObject.OMS_ORDER_STATUS = "30";
                    messageObject.USER_ID = executeInfo.UserSessionID;
                    messageObject.OPERATION_TYPE = "O";

                    MessageTool.SaveEventLog("OMS",
                                             C.R("ShippingOrderStatusUpdateProcessor_Executor_000010"),
                                             JsonConvert.JsonSerializer(messageObject, false),
                                             executeInfo.User,
                                             executeInfo.UserSessionID,
                                             null, null,
                                             group,
                                             order.OUTBOUND_ID,
                                             CommonMethod.GetWh(taskUnity));
                });
            }
        }
    }
}
