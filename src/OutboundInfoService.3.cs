/*
 * Applies one requested status change to a batch of shipping orders and returns only the orders
 * that could not be changed. Each order is loaded and checked against its current status and
 * quantities. It is then moved to the new status together with its detail, pick and, for cancel
 * and close, stock-up rows. Cancel, close and every other target each take their own branch with
 * their own checks, operation logs and standard event messages. Orders that came from OMS also get
 * status messages. Remote appointment cancels are held as closures and run only after the single
 * commit, which happens only when no order failed.
 */
using ConveryValue;
using COMDLL;
using COMDLL.ORM;
using Newtonsoft.Json;
using Quantum.Applications.Expression;
using Quantum.Applications.Query;
using Quantum.Applications.Query.Entry;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonExecutor;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.TaskPro.Framework;
using SCM.Contract.WMS7.IService.WMSInterface;
using SCM.Contract.WMS7.IService.WMSSystemManage;
using SCM.Contract.WMS7.IService.WMSOutbound;
using SCM.Contract.WMS7.IService.WMSPackage;
using SCM.Contract.WMS7.IService.WMSReport;
using SCM.Contract.WMS7.IService.WMSInventory;
using SCM.Contract.WMS7.IService.WMSBaseInfo;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.OrderStatusChange;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiMethod;
using SCM.WMS7.Proxy.WebHelpers;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Merchandise;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Restful.WMSProxy;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebServiceAPI;
using SCM.WMS7.Service.WebServiceAPI.OutboundAPI;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.BaseInfo;
using SCM.WMS7.Schedules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using static Quantum.FrameWorkCore.WebUI.C;
namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
	{
        /// <summary>
        /// keyValues holds one primary-key array per order, and Keyvalue[0] is also read as the
        /// order ID. StatusStr is the target status code, and reason is stored only by the cancel
        /// branch. Example: three keys, the second order has TOTAL_ALLOCATED_QTY 4 and StatusStr is
        /// Cancelled. The result is a list with one entry, and nothing is committed, not even the
        /// first and third orders.
        /// </summary>
        public List<ShippingResult> ShippingOrderStatusUpdateApi(List<object[]> keyValues, int StatusStr,IWmsWorkContext unity, string reason = null)
        {
            // Collects one entry per rejected or missing order. Its count alone decides at the end
            // whether the batch is committed.
            List<ShippingResult> ListErro = new List<ShippingResult>();
            // Remote appointment cancels, run only after the local changes are committed.
            List<Action> appointmentCancels = new List<Action>();
            // None of the steps below call a save method on these repositories. The property edits
            // on loaded entities are left for the single uow.Commit at the end.
            var shippingRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shipDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var stockDetailRepository = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var pickDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            var shippingTransportRepository = unity.Resolve<CrudRepository<shipping_transport>>();
            var shippingTradePartnerRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var shippingUdfRepository = unity.Resolve<CrudRepository<shipping_udf>>();
            // messageTool is shared by all orders. Each RegisterStandardPostEventCode call is
            // followed by an IsRegisterPostStandardEventLog check, and SaveStandardPostEventLog
            // runs only when that check passes.
            var messageTool = unity.Resolve<MessageTool>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var operationCommonMethod = unity.Resolve<OutboundCommonMethod>();

            var outboundFunction = unity.Resolve<OutboundFunction>();
            var shippingOrderProcessService = unity.Resolve<IShippingOrderProcessService>();
            // Indexed with StatusStr.ToString() to get the step text that goes into every result
            // message and operation-log entry.
            var Getstatus = CommonMethod.GetSysCodeDictonary("ExecuteOpStep",unity);
            // Supplies the Chinese and English descriptions, matched on the order's current status
            // code, for the result entry.
            var ListOrderStatus = CacheMethod.GetSysCodeDetail("OrderStatus",unity);

            // Read once for the batch. UserID becomes ORDER_CANCELLED_BY and the user in both OMS
            // messages.
            var dto_user_info = UserContext.GetLoginUser();
            string userSessionID = UserContext.GetUserSessionID();
            // A rejected order is recorded and skipped with continue. Later orders are still
            // checked, so one call reports every failure, although any failure stops the commit.
            foreach (var Keyvalue in keyValues)
            {
                ShippingResult currentResult = new ShippingResult();
                // GetByID takes the whole key array. A key that matches no order gives null, and
                // its error entry carries no order ID or status.
                shipping_order shippingOrdermodel = shippingRepository.GetByID(Keyvalue);
                if (shippingOrdermodel == null)
                {
                    ListErro.Add(new ShippingResult
                    {
                        ERROR_MSG = R("OutboundInfoService_000027")
                    });
                }
                else
                {
                    //订单简单信息
                    ShippingResult result = new ShippingResult
                    {
                        SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID,
                        STATUS_CODE = shippingOrdermodel.ORDER_STATUS_SC.ToString(),
                        CHN_STATUS = ListOrderStatus.FirstOrDefault(f => f.SYS_CODE == shippingOrdermodel.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_CH,
                        STATUS = ListOrderStatus.FirstOrDefault(f => f.SYS_CODE == shippingOrdermodel.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_EN,
                        TOTAL_ALLOCATED_QTY = shippingOrdermodel.TOTAL_ALLOCATED_QTY.ToString(),
                        TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ORDER_QTY.ToString(),
                        TOTAL_PICKED_QTY = shippingOrdermodel.TOTAL_PICKED_QTY.ToString(),
                        TOTAL_SHIPPED_QTY = shippingOrdermodel.TOTAL_SHIPPED_QTY.ToString(),
                        ERROR_MSG = string.Format(R("OutboundInfoService_000070"), shippingOrdermodel.SHIPPING_ORDER_ID, Getstatus[StatusStr.ToString()].ToString())
                    };
                    // The entry above is a snapshot of the order before any change. It is added to
                    // the list only when a check below rejects the order, and each rejecting check
                    // overwrites ERROR_MSG with its own text.
                    currentResult = result;
                    // A cancelled order may still be moved to Closed, but to no other target.
                    // Example: Cancelled to Closed passes here and goes on to the close quantity
                    // check, while Cancelled to Cancelled is rejected.
                    if (shippingOrdermodel.ORDER_STATUS_SC == CommonStatus.Cancelled && StatusStr != CommonStatus.Closed)
                    {
                        currentResult.ERROR_MSG = string.Format(R("OutboundInfoService_000070"), shippingOrdermodel.SHIPPING_ORDER_ID, Getstatus[StatusStr.ToString()].ToString());
                        ListErro.Add(currentResult);
                        continue;
                    }
                    // A closed order is final. It is rejected whatever StatusStr is, including
                    // Closed again.
                    if (shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        currentResult.ERROR_MSG = string.Format(R("OutboundInfoService_000071"), shippingOrdermodel.SHIPPING_ORDER_ID, Getstatus[StatusStr.ToString()].ToString());
                        ListErro.Add(currentResult);
                        continue;
                    }

                    // All three side rows use the order ID as their key and may be null. They are
                    // only merged into DTOs, and the OMS data message maps each one only when it
                    // exists.
                    shipping_transport shipping_Transport = shippingTransportRepository.GetByID(shippingOrdermodel.SHIPPING_ORDER_ID);
                    shipping_trade_partner shippingTradePartner = shippingTradePartnerRepository.GetByID(shippingOrdermodel.SHIPPING_ORDER_ID);
                    shipping_udf shippingUdf = shippingUdfRepository.GetByID(shippingOrdermodel.SHIPPING_ORDER_ID);

                    ShippingOrderQueryDTO shippingOrderDTO = null;
                    ShippingOrderEditDTO shippingOrderEditDTO = null;

                    // The status from before the change is kept. The close branch and the OMS step
                    // test whether the order had already reached Shipped, and the new status would
                    // hide that.
                    var orderstatusSc = shippingOrdermodel.ORDER_STATUS_SC;
                    if (StatusStr == CommonStatus.Cancelled)
                    {
                        // Cancel is refused once anything has shipped. Example: TOTAL_SHIPPED_QTY
                        // 2 rejects the order even with no quantity still allocated.
                        if (shippingOrdermodel.TOTAL_SHIPPED_QTY > 0)
                        {
                            currentResult.ERROR_MSG = shippingOrdermodel.SHIPPING_ORDER_ID + string.Format("," + R("OutboundInfoService_000072"), Getstatus[StatusStr.ToString()].ToString());
                            ListErro.Add(currentResult);
                            continue;
                        }
                        // Any outstanding preallocated, allocated or picked quantity also blocks
                        // the cancel. The close branch applies the same three-way check with its
                        // own message.
                        if (shippingOrdermodel.TOTAL_PREALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_ALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_PICKED_QTY > 0)
                        {
                            currentResult.ERROR_MSG = Keyvalue[0]?.ToString() + string.Format("," + R("OutboundInfoService_000073"), Getstatus[StatusStr.ToString()].ToString());
                            ListErro.Add(currentResult);
                            continue;
                        }
                        shippingOrdermodel.ORDER_STATUS_SC = StatusStr;
                        // Reason and canceller are written together, and only when a reason is
                        // given. A null or empty reason leaves the earlier values of both fields
                        // unchanged.
                        if (!string.IsNullOrEmpty(reason))
                        {
                            shippingOrdermodel.ORDER_CANCELLATION_REASON = reason;
                            shippingOrdermodel.ORDER_CANCELLED_BY = dto_user_info.UserID;
                        }
                        shippingOrdermodel.IS_CANCEL = "Y";
                        //取消订单时检查取消是否可以被允许
                        shippingOrderProcessService.ProhibitShippingAllowed(shippingOrdermodel.SHIPPING_ORDER_ID);
                        AutoFillModelData(shippingOrdermodel);//继续处理默认带出
                        // Every detail and pick row of the order takes the new code. Stock-up rows
                        // take it as STOCKUP_STATUS_SC, so the child rows stay in step with the
                        // header.
                        foreach (var item in shipDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.ORDER_STATUS_SC = StatusStr;
                        }
                        foreach (var item in pickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.ORDER_STATUS_SC = StatusStr;
                        }
                        foreach (var item in stockDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.STOCKUP_STATUS_SC = StatusStr;
                        }

                        // The first key element is used as the order ID for the process lookup and
                        // the operation log.
                        string shippingOrderid = Keyvalue[0].ToString();
                        // Only the first process row for this order and this step is completed,
                        // with begin and end both stamped now. If no such row exists, the cancel
                        // still goes ahead.
                        var process = shippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderid && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();
                        if (process != null)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                        }

                        // The log text is the step description appended to a {1} placeholder. The
                        // same pattern is used in every branch.
                        operationCommonMethod.ShippingOrderOperationNew(shippingOrderid, string.Empty, "Outbound_000112", "{1}" + Getstatus[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", unity, uow);
                        // Appointment cancellation is done on a best-effort basis after the commit.
                        // Any exception is only logged, so a failed remote call never blocks the order cancel.
                        appointmentCancels.Add(() =>
                        {
                        try
                        {
                            // The closure captures this iteration's shippingOrdermodel, which is
                            // declared inside the loop body, so each closure reads its own order.
                            // An order without APPOINTMENT_ORDER_ID queues a closure that does
                            // nothing.
                            if (!string.IsNullOrEmpty(shippingOrdermodel.APPOINTMENT_ORDER_ID))
                            {
                                var proxy = SCMAMSClinet.GetInstance();
                                var batchArgs = new SCM.WMS7.Proxy.ApiDataDTO.BatchArgs();
                                batchArgs.Ids = new string[] { shippingOrdermodel.APPOINTMENT_ORDER_ID };
                                var batchResult = proxy.CancelAppointmentOrder(batchArgs);
                                if (batchResult == null || batchResult.Result == null || batchResult.Result.Count == 0)
                                {
                                    LogEx.LogInfo(R("OutboundInfoService_000074"));
                                }
                                var first = batchResult.Result.First();
                                // When Type is false the remote side did not cancel. Its Message
                                // is only logged, and the local cancel stands.
                                if (!first.Type)
                                {
                                    LogEx.LogInfo(R("OutboundInfoService_000075") + first.Message);
                                }
                            };     //通知ASM取消预约单
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo(R("OutboundInfoService_000076") + ex.Message);
                        }
                        });

                        // Every branch builds this merged edit DTO, because the OMS check after
                        // the branches reads ORDER_FROM_SC, OUTBOUND_ID and the new status from
                        // it.
                        shippingOrderEditDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);
                        WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shipping_Transport, shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUdf, shippingOrderEditDTO);

                        // For a cancel, the event is saved with the query DTO. That DTO is mapped
                        // only when the event passes the registration check.
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL);
                        if (messageTool.IsRegisterPostStandardEventLog)
                        {
                            shippingOrderDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderQueryDTO>(shippingOrdermodel);
                            WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderQueryDTO>(shipping_Transport, shippingOrderDTO);
                            WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderQueryDTO>(shippingTradePartner, shippingOrderDTO);
                            WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderQueryDTO>(shippingUdf, shippingOrderDTO);
                            messageTool.SaveStandardPostEventLog(shippingOrderDTO, shippingOrdermodel.SHIPPING_ORDER_ID);
                        }
                    }
                    else if (StatusStr == CommonStatus.Closed)
                    {
                        // Close checks outstanding quantities but not the shipped quantity, so a
                        // shipped order can be closed. Example: shipped 10 with preallocated,
                        // allocated and picked all 0 passes.
                        if (shippingOrdermodel.TOTAL_PREALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_ALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_PICKED_QTY > 0)
                        {
                            currentResult.ERROR_MSG = Keyvalue[0]?.ToString() + string.Format("," + R("OutboundInfoService_000077"), Getstatus[StatusStr.ToString()].ToString());
                            ListErro.Add(currentResult);
                            continue;
                        }
                        shippingOrdermodel.ORDER_STATUS_SC = StatusStr;

                        // Kept in a variable because the same detail rows are attached to the DTO
                        // further down for orders that had shipped.
                        var shippingOrderDetails = shipDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                        foreach (var item in shippingOrderDetails)
                        {
                            item.ORDER_STATUS_SC = StatusStr;
                        }
                        foreach (var item in pickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.ORDER_STATUS_SC = StatusStr;
                        }
                        foreach (var item in stockDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.STOCKUP_STATUS_SC = StatusStr;
                        }
                        string shippingOrderid = Keyvalue[0].ToString();
                        var process = shippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderid && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();
                        if (process != null)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                        }

                        //新版操作日志记录
                        shippingOrdermodel.CLOSED_DATE = DateTime.Now;
                        // CLOSED_DATE is set just above, before the DTO mapping, so the close
                        // message carries it. A close writes two log entries: one tagged
                        // CloseOrder and one with the general status-change key used by the other
                        // branches.
                        operationCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", "{1}" + Getstatus[StatusStr.ToString()].ToString(), "CloseOrder", unity, uow);
                        operationCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", "{1}" + Getstatus[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", unity, uow);

                        shippingOrderEditDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);//如果调整了载运信息也需要通知 所以返回一个包含所有信息的DTO
                        WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shipping_Transport, shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUdf, shippingOrderEditDTO);


                        // The close event is saved with the edit DTO as it stands at this point,
                        // before any detail list is attached.
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CLOSE);
                        if (messageTool.IsRegisterPostStandardEventLog)
                        {
                            messageTool.SaveStandardPostEventLog(shippingOrderEditDTO, shippingOrdermodel.SHIPPING_ORDER_ID);
                        }
                        // The mapped details are attached only after the close message is saved,
                        // so that message never contains them. Only orders that had reached
                        // Shipped before this call get them, judged by orderstatusSc and not the
                        // new status.
                        if (orderstatusSc >= OrderStatus.Shipped)       //需要在发送完消息之后赋值，防止各个接口混乱影响
                        {
                            shippingOrderEditDTO.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(shippingOrderDetails);
                        }
                    }
                    else
                    {
                        // Any other target changes the header, detail and pick rows only. Stock-up
                        // rows and IS_CANCEL are left alone, and no quantity check is made.
                        // Example: an order with allocated quantity can be moved this way.
                        shippingOrdermodel.ORDER_STATUS_SC = StatusStr;
                        AutoFillModelData(shippingOrdermodel);//继续处理默认带出
                        foreach (var item in shipDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.ORDER_STATUS_SC = StatusStr;
                        }
                        foreach (var item in pickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
                        {
                            item.ORDER_STATUS_SC = StatusStr;
                        }

                        string shippingOrderid = Keyvalue[0].ToString();
                        // As in the other branches, the first matching process row for this step
                        // is completed if one exists.
                        var process = shippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderid && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();
                        if (process != null)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                        }
                        operationCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", "{1}" + Getstatus[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", unity, uow);

                        shippingOrderEditDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);
                        WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shipping_Transport, shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUdf, shippingOrderEditDTO);
                    }

                    // Runs after every branch, but only for orders from OMS that carry an
                    // OUTBOUND_ID. Other orders get only the local changes and the branch's own
                    // event.
                    if (shippingOrderEditDTO.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(shippingOrderEditDTO.OUTBOUND_ID))
                    {
                        // This result is passed as the previous status with both OMS messages
                        // below.
                        string oldstatus = outboundFunction.GetShippingOrderOMSStatusGroup(unity, shippingOrderEditDTO.SHIPPING_ORDER_ID);    //传递原有状态参数
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OMS_ORDER_STATUS_UPDATE);
                        if (messageTool.IsRegisterPostStandardEventLog)
                        {
                            // Entries are positional, in this order: the SHIPPING tag, the literal
                            // 30, the outbound ID, the new status code, operation type O, the user
                            // ID, an empty slot and the shipping order ID.
                            List<string> valueList = new List<string>();
                            valueList.Add("SHIPPING");
                            valueList.Add("30");
                            valueList.Add(shippingOrderEditDTO.OUTBOUND_ID);
                            valueList.Add(shippingOrderEditDTO.ORDER_STATUS_SC.ToString());
                            valueList.Add("O");
                            valueList.Add(dto_user_info.UserID);
                            valueList.Add("");
                            valueList.Add(shippingOrderEditDTO.SHIPPING_ORDER_ID);
                            messageTool.SaveStandardPostEventLog(valueList, shippingOrderEditDTO.OUTBOUND_ID, oldstatus, "OMS");
                        }

                        // An order that had reached Shipped before this call also gets a full
                        // order-data message. The check uses the status saved before the change.
                        if (orderstatusSc >= OrderStatus.Shipped)    //同时增加一条事件日志记录
                        {

                            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.SHIPPING_ORDER_DATA);
                            if (messageTool.IsRegisterPostStandardEventLog)
                            {
                                // The message DTO is built from the updated order entity, not from
                                // the edit DTO, so it reflects the status that was just assigned.
                                SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO shippingOrderMessageDTO = new SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO();
                                WmsAutoMapper.Mapper.Map<shipping_order, SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingOrdermodel, shippingOrderMessageDTO);
                                // Side rows are mapped only when present, so a missing transport,
                                // trade-partner or UDF row leaves those fields at their defaults.
                                if (shipping_Transport != null)
                                {
                                    WmsAutoMapper.Mapper.Map<shipping_transport, SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shipping_Transport, shippingOrderMessageDTO);
                                }
                                if (shippingTradePartner != null)
                                {
                                    WmsAutoMapper.Mapper.Map<shipping_trade_partner, SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingTradePartner, shippingOrderMessageDTO);
                                }
                                if (shippingUdf != null)
                                {
                                    WmsAutoMapper.Mapper.Map<shipping_udf, SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingUdf, shippingOrderMessageDTO);
                                }
                                // These fixed values are set after mapping, so they replace
                                // anything the mapper wrote into the same fields.
                                shippingOrderMessageDTO.OPERATION_TYPE = "O"; //WMS->OMS 由此MESSAGeAPI来传回发货通知
                                shippingOrderMessageDTO.OMS_ORDER_STATUS = "30";
                                shippingOrderMessageDTO.USER_ID = dto_user_info.UserID;
                                messageTool.SaveStandardPostEventLog(shippingOrderMessageDTO, shippingOrderEditDTO.OUTBOUND_ID, oldstatus, "OMS");
                                //触发订单出库发货通知

                            }
                        }
                    }
                }
            }
            // Commits only when no order failed. Otherwise every pending change is dropped, and
            // no remote appointment cancel is sent.
            if (ListErro.Count == 0)
            {
                uow.Commit(true);       //因为取消wmscommonsoa会有独立事物状态不是一个所以无法回滚
                // The closures run only after Commit returns, in the order the orders were
                // processed. An exception from the commit means none of them run.
                appointmentCancels.ForEach(cancel => cancel());
                // Runs once for the whole batch, after the commit and the appointment cancels, and
                // only when nothing failed.
                SendMessage(Unity);
            }
            // An empty list means every order changed and the batch was committed. Otherwise the
            // list holds one entry per rejected or missing order, and no order was saved.
            return ListErro;
        }
    }
}
