/*
 * Changes the status of a batch of shipping orders to one target code. Each order is cancelled,
 * closed or moved to another status, and its detail, pick, stockup and process-step rows change
 * with it. Every order is handled in its own try block. Any failure adds an entry to the returned
 * list, and all orders share one unit of work that is committed only when that list is still
 * empty. After the commit, part-shipped orders that were closed go on to a follow-up creation
 * step, and each branch registers and saves message-centre events through one shared MessageTool.
 */
using SCM.Message.DTO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryDSL;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;

using SCM.WMS7.Model.Filter;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Converter;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.WebUI.UI.ParserModel;
using System.ComponentModel.DataAnnotations;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Filter.Basic;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Proxy.ApiProxy.MessageCenter;
using SCM.WMS7.Proxy;
using Quantum.FrameWorkCore.Log;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.BaseClass.Service;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 订单状态更改API
        /// </summary>
        public List<ShippingResult> ShippingOrderStatusUpdate(List<object[]> keyValues,
            int StatusStr, IWmsWorkContext unity, string reason = null, UDFSettingDTO udfDto = null, string closeReason = null)

        {
            // Only failures are added to this list, because success paths never call ret.Add. Its
            // emptiness at the end therefore decides whether the whole batch is committed, and a
            // successful call returns an empty list.
            List<ShippingResult> ret = new List<ShippingResult>();
            
            // All orders in the batch share this one MessageTool instance. Each branch registers
            // its own pre- or post-event code on it just before saving the matching event log.
            MessageTool messageTool = unity.Resolve<MessageTool>();
            CrudRepository<shipping_order> ShippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> ShippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_stockup_detail> ShippingStockupDetailRepository = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            CrudRepository<shipping_pick_detail> ShippingPickDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_process_list> ShippingProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            CrudRepository<shipping_transport> ShippingTransportRepository = unity.Resolve<CrudRepository<shipping_transport>>();
            CrudRepository<shipping_trade_partner> ShippingTradePartnerRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            CrudRepository<shipping_udf> ShippingUDFRepository = unity.Resolve<CrudRepository<shipping_udf>>();
            CrudRepository<shipping_process> ShippingProcessRepository = unity.Resolve<CrudRepository<shipping_process>>();
            // This unit of work is passed into ExecuteCancelStockup and every
            // ShippingOrderOperationNew call. The wrapper resolved on the next line performs the
            // single commit after the loop.
            UnitOfWork<scmwmsContext> UnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var shippingOrderCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var shippingOrderFunction = unity.Resolve<OutboundFunction>();
            var shippingOrderProcessService = unity.Resolve<IShippingOrderProcessService>();

            //getShippingStatus
            Dictionary<string, string> SysCode = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity);
            // These are the OrderStatus code rows used to turn each order's numeric status into
            // Chinese and English descriptions for the result.
            List<sys_code_detail> sys_code_detail = CacheMethod.GetSysCodeDetail("OrderStatus", unity);

            // The login user supplies the UserID written as cancelled-by, closed-by and wave
            // updated-by, and the one sent in OMS messages.
            var UserId = UserContext.GetLoginUser();
            var sessionID = UserContext.GetUserSessionID();

            // This collects the IDs of orders that were PartShipped when they were closed. They
            // are handed to CreateIntransitAndReceipt only if the whole batch commits.
            List<string> removedIsShippedId = new List<string>();

            // Each element is a primary-key value array for shipping_order, and ovalues[0] is
            // later used as the order ID string.
            foreach (var ovalues in keyValues)
            {
                var result = new ShippingResult();
                try
                {
                    // Any exception raised from here on, including a KeyNotFoundException when
                    // StatusStr is not a key of the ExecuteOpStep dictionary, is turned into an
                    // error entry by the catch below.
                    var shippingOrdermodel = ShippingOrderRepository.GetByID(ovalues);
                    // An unknown key still gives an entry, but it carries no order ID. Adding it
                    // makes ret non-empty, so no order in the batch is committed.
                    if (shippingOrdermodel == null)
                    {
                        ret.Add(new ShippingResult()
                        {
                            ERROR_MSG = R("OutboundInfoService_000027")
                        });
                        continue;
                    }
                    // The result is prefilled with the order's current figures and a default error
                    // message, so any early exit reports the state before the change.
                    // FirstOrDefault(...).SYS_CODE_DESCR_CH needs the order's status to exist in
                    // the OrderStatus codes; without it a NullReferenceException is caught below
                    // as an error.
                    var ret_item = new ShippingResult()
                    {
                        SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID,
                        STATUS_CODE = shippingOrdermodel.ORDER_STATUS_SC.ToString(),
                        CHN_STATUS = sys_code_detail.FirstOrDefault(f=>f.SYS_CODE == shippingOrdermodel.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_CH,
                        STATUS = sys_code_detail.FirstOrDefault(f => f.SYS_CODE == shippingOrdermodel.ORDER_STATUS_SC.ToString()).SYS_CODE_DESCR_EN,                        //这里的是页面上显示的状态（蓝色）
                        TOTAL_ALLOCATED_QTY = shippingOrdermodel.TOTAL_ALLOCATED_QTY.ToString(),
                        TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ORDER_QTY.ToString(),
                        TOTAL_PICKED_QTY = shippingOrdermodel.TOTAL_PICKED_QTY.ToString(),
                        TOTAL_SHIPPED_QTY = shippingOrdermodel.TOTAL_SHIPPED_QTY.ToString(),
                        ERROR_MSG = string.Format(R("OutboundInfoService_000070"), shippingOrdermodel.SHIPPING_ORDER_ID, SysCode[StatusStr.ToString()].ToString())
                    };
                        
                    // From here on, result is the object that gets added to ret on any rejection
                    // or exception for this order.
                    result = ret_item;

                    // A cancelled order can only move on to Closed. For example, asking to cancel
                    // an already cancelled order is rejected with the prefilled message.
                    if (shippingOrdermodel.ORDER_STATUS_SC == CommonStatus.Cancelled && StatusStr != CommonStatus.Closed)
                    {
                        result.ERROR_MSG = string.Format(R("OutboundInfoService_000070"), shippingOrdermodel.SHIPPING_ORDER_ID, SysCode[StatusStr.ToString()].ToString());
                        ret.Add(result);
                        continue;
                    }
                    // Closed is terminal here: a closed order rejects every target status,
                    // including Closed again.
                    if (shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        result.ERROR_MSG = string.Format(R("OutboundInfoService_000071"), shippingOrdermodel.SHIPPING_ORDER_ID, SysCode[StatusStr.ToString()].ToString());
                        ret.Add(result);
                        continue;
                    }
                    //获取相关附加信息
                    var shippingTransport = ShippingTransportRepository.GetByID(new object[] { shippingOrdermodel.SHIPPING_ORDER_ID });
                    // Transport, trade-partner and UDF rows share the order's ID as their key and
                    // may be null. They are only layered onto DTOs later, and only the
                    // SHIPPING_ORDER_DATA message guards them against null.
                    var shippingTradePartner = ShippingTradePartnerRepository.GetByID(new object[] { shippingOrdermodel.SHIPPING_ORDER_ID });
                    var shippingUDF = ShippingUDFRepository.GetByID(new object[] { shippingOrdermodel.SHIPPING_ORDER_ID });

                    // This is captured before any branch overwrites ORDER_STATUS_SC, so the later
                    // FromStatus >= OrderStatus.Shipped checks compare against the original status
                    // by numeric order.
                    var FromStatus = shippingOrdermodel.ORDER_STATUS_SC;//提取订单之前的状态 用来判断是否是分配状态
                    ShippingOrderQueryDTO shippingOrderQueryDTO = null;
                    ShippingOrderEditDTO shippingOrderEditDTO = null;
                    // Cancellation requires that nothing has been shipped, preallocated, allocated
                    // or picked. Only after both checks pass is anything modified.
                    if (StatusStr == CommonStatus.Cancelled)//取消了
                    {
                            // The error here starts with the model's SHIPPING_ORDER_ID, while the
                            // later checks start with ovalues[0].
                            if (shippingOrdermodel.TOTAL_SHIPPED_QTY > 0)//已装载存在数量的不能取消和关闭
                            {
                                result.ERROR_MSG = shippingOrdermodel.SHIPPING_ORDER_ID + string.Format("," + R("OutboundInfoService_000072"), SysCode[StatusStr.ToString()].ToString());
                                ret.Add(result);
                                continue;
                            }
                            // Any reserved or picked quantity blocks the cancel, for example
                            // TOTAL_ALLOCATED_QTY = 5 with everything else 0.
                            if (shippingOrdermodel.TOTAL_PREALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_ALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_PICKED_QTY > 0)
                            {
                                result.ERROR_MSG = ovalues[0]?.ToString() + string.Format("," + R("OutboundInfoService_000073"), SysCode[StatusStr.ToString()].ToString());
                                ret.Add(result);
                                continue;
                            }

                            // 订单取消前发送消息
                            messageTool.RegisterStandardPreEventCode(StandardPreEventCode.OUT_PRE_CANCEL);
                            // The message DTO is filled from the order before its status changes,
                            // so the pre-cancel begin log carries the old state.
                            var shippingOrderMessageDTO = new Message.DTO.WMSDTO.ShippingOrderMessageDTO();
                            shippingOrderMessageDTO.Extend(shippingOrdermodel);

                            // The begin log is saved before the order and its related rows are
                            // modified, and the post-cancel event is registered only near the end
                            // of this branch.
                            messageTool.SendPreStandardBeginEventLog(shippingOrderMessageDTO, shippingOrdermodel.SHIPPING_ORDER_ID, 30);

                            //更新所有相关表的状态
                            var shippingOrderProcessLists = ShippingProcessListRepository
                                    .GetByQuery(d => d.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID)
                                    .ToList();
                            
                            //关闭最后一个步骤
                            var shippingProcessList = shippingOrderProcessLists.FirstOrDefault(d => d.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup);

                            // The Stockup step row, if one exists, is reset to New with both
                            // execute dates set to now.
                            if (shippingProcessList != null)
                            {
                                shippingProcessList.PROCESS_STATUS = ProcessStatus.New;   //设为未开始过
                                shippingProcessList.EXECUTE_B_DATE = DateTime.Now;
                                shippingProcessList.EXECUTE_E_DATE = DateTime.Now;
                                CommonMethod.AutoFillModelData(shippingProcessList, unity);
                            }

                            //修改OperationFlow值
                            var operationFlow = ShippingProcessRepository.GetByID(new object[] { shippingOrdermodel.SHIPPING_ORDER_ID });
                            // The operation flow is recomputed from the process-list rows loaded
                            // above. Those rows include the Stockup row just reset, but the
                            // order's status has not yet changed at this point.
                            if (operationFlow != null)
                            {
                                operationFlow.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrdermodel.SHIPPING_ORDER_ID,
                                    operationFlow.ORDER_OPERATION_FLOW, shippingOrderProcessLists, "OT");
                            }

                            //判断是否取消下的订单
                            shippingOrdermodel.ORDER_STATUS_SC = StatusStr;

                            // The reason and cancelled-by fields are written only when a reason is
                            // given. Otherwise their previous values stay as they are.
                            if (!string.IsNullOrEmpty(reason))
                            {
                                shippingOrdermodel.ORDER_CANCELLATION_REASON = reason;
                                shippingOrdermodel.ORDER_CANCELLED_BY = UserId.UserID;
                            }
                            // Extend copies udfDto's fields onto the SO_-prefixed UDF fields, so
                            // the old remark is captured into _remark first and then restored with
                            // the new text appended. For example, "abc" with REMARK "x" becomes
                            // "abc【取消备注：x】".
                            if (udfDto != null)
                            {
                                var cancelUDF = crudRepositoryBase.GetByID<shipping_udf>(new object[] { shippingOrdermodel.SHIPPING_ORDER_ID });
                                var _remark = cancelUDF.SO_REMARK + "【取消备注：" + udfDto.REMARK + "】";
                                cancelUDF.Extend(udfDto, "SO_");
                                cancelUDF.SO_REMARK = _remark; //取消订单时，输入备注后，备注添加在原备注后
                                this.AutoFillModelData(cancelUDF);
                                crudRepositoryBase.Update(cancelUDF);
                            }

                            //更新禁止配货在线表的数据
                            shippingOrdermodel.IS_CANCEL = "Y";
                            // Setting IS_CANCEL and calling ProhibitShippingAllowed happen
                            // together for every order that passes the cancel checks.
                            shippingOrderProcessService.ProhibitShippingAllowed(shippingOrdermodel.SHIPPING_ORDER_ID);

                            AutoFillModelData(shippingOrdermodel);

                            //处理波次订单
                            if (!string.IsNullOrWhiteSpace(shippingOrdermodel.WAVE_ID))
                            {
                                // The wave's cancel flag is written and updated only when it is
                                // not already "Y", so later cancels in the same wave do no further
                                // wave update.
                                var waveEntity = crudRepositoryBase.GetByID<wave>(new object[] { shippingOrdermodel.WAVE_ID });
                                if (waveEntity != null && waveEntity.IS_EXISTS_CANCEL_ORDER != "Y")
                                {
                                    waveEntity.IS_EXISTS_CANCEL_ORDER = "Y";
                                    AutoFillModelData(waveEntity);

                                    crudRepositoryBase.Update(waveEntity);
                                }
                            }

                            // Order details and pick details are given the cancelled status in
                            // place, with no explicit Update call in this method.
                            var shippingOrderDetailList = ShippingOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var d in shippingOrderDetailList)
                            {
                                d.ORDER_STATUS_SC = StatusStr;
                            };

                            var shippingPickDetailList = ShippingPickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var o in shippingPickDetailList)
                            {
                                o.ORDER_STATUS_SC = StatusStr;
                            };

                            // CancelTaskData runs on all stockup rows first, then
                            // OnlyCommitToUnitOfWork is called, and only then does the per-row
                            // ExecuteCancelStockup loop run. That order of steps has to be kept.
                            var taskControl = unity.Resolve<TaskControlService>();
                            var unitOfWorkWrap2 = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                            var shippingStockupDetailList = ShippingStockupDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            taskControl.CancelTaskData(shippingStockupDetailList.ToArray(),false,true);
                            unitOfWorkWrap2.OnlyCommitToUnitOfWork();

                            // A failed stockup cancel adds the same result object again, with its
                            // message overwritten, and the loop goes on. With two failures, ret
                            // holds that object twice, carrying the second message.
                            foreach (var s in shippingStockupDetailList)
                            {
                                s.STOCKUP_STATUS_SC = StatusStr;
                                var sre = shippingOrderFunction.ExecuteCancelStockup(unity,UnitOfWork, s, UserId.UserID);
                                if (sre.IS_OK != "Y")
                                {
                                    result.ERROR_MSG = ovalues[0]?.ToString() + string.Format("," + R(sre.ERROR_MSG), SysCode[StatusStr.ToString()].ToString());
                                    ret.Add(result);
                                }
                            };

                            //记录订单执行操作步骤日志信息
                            var shippingOrderid = ovalues[0].ToString();
                            // The process-list row is looked up by using the target status value
                            // as the step code. If no such row exists, nothing is marked complete.
                            var shippingProcessListEntity = ShippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderid && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();

                            if (shippingProcessListEntity != null)
                            {
                                shippingProcessListEntity.PROCESS_STATUS = ProcessStatus.Complete;
                                shippingProcessListEntity.EXECUTE_B_DATE = DateTime.Now;
                                shippingProcessListEntity.EXECUTE_E_DATE = DateTime.Now;
                                CommonMethod.AutoFillModelData(shippingProcessListEntity, unity);
                            }

                            // This writes the order operation log for the cancel through the
                            // shared unit of work.
                            shippingOrderCommonMethod.ShippingOrderOperationNew(shippingOrderid, string.Empty, "ReviewService_000002",
                                "{1}" + SysCode[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", unity, UnitOfWork);

                            // The SKU list is distinct: details with SKUs A, A, B give ["A", "B"].
                            // All detail rows are passed along as the object payload.
                            CommonMethod.SendInvChangeMessage(shippingOrderDetailList.Select(d => d.SKU_ID).Distinct().ToList(), "OrderCancel",
                                shippingOrderDetailList.Select(d => d).Cast<object>().ToList());

                            // The appointment cancel is wrapped in its own try, so its errors are
                            // only logged and never reach ret or block the commit.
                            try //通知预约的状态
                            {
                                if (!string.IsNullOrEmpty(shippingOrdermodel.APPOINTMENT_ORDER_ID))
                                {
                                    var amsClinet = SCMAMSClinet.GetInstance();
                                    BatchArgs batchArgs = new BatchArgs();
                                    batchArgs.Ids = new string[] { shippingOrdermodel.APPOINTMENT_ORDER_ID };
                                    BatchResult batchResult = amsClinet.CancelAppointmentOrder(batchArgs);
                                    if (batchResult == null || batchResult.Result == null || batchResult.Result.Count == 0)
                                    {
                                        LogEx.LogInfo(R("OutboundInfoService_000074"));
                                    }
                                    var batchDeal = batchResult.Result.First();
                                    if (!batchDeal.Type)
                                    {
                                        LogEx.LogInfo(R("OutboundInfoService_000075") + batchDeal.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogInfo(R("OutboundInfoService_000076") + ex.Message);
                            }

                            // 订单取消后发送消息
                            shippingOrderEditDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);
                            // The edit DTO is built in layers: first the order, then transport,
                            // trade partner and UDF are mapped onto the same instance. Later maps
                            // overwrite any fields they share with earlier ones.
                            WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shippingTransport, shippingOrderEditDTO);
                            WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, shippingOrderEditDTO);
                            WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUDF, shippingOrderEditDTO);
                            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL);
                            // The query DTO is built only when the post-cancel event is
                            // registered, and it is what gets saved in the event log here.
                            if (messageTool.IsRegisterPostStandardEventLog)
                            {
                                shippingOrderQueryDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderQueryDTO>(shippingOrdermodel);
                                WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderQueryDTO>(shippingTransport, shippingOrderQueryDTO);
                                WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderQueryDTO>(shippingTradePartner, shippingOrderQueryDTO);
                                WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderQueryDTO>(shippingUDF, shippingOrderQueryDTO);

                                messageTool.SaveStandardPostEventLog(shippingOrderQueryDTO, shippingOrdermodel.SHIPPING_ORDER_ID, null, null, false);
                            }
                    }
                    else if (StatusStr == CommonStatus.Closed)
                    {
                            //关闭订单
                            //判断是否有存在已分配和已拣货的不能关闭
                            if (shippingOrdermodel.TOTAL_PREALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_ALLOCATED_QTY > 0 || shippingOrdermodel.TOTAL_PICKED_QTY > 0)
                            {
                                // Close rejects reserved or picked quantity but, unlike cancel,
                                // does not check TOTAL_SHIPPED_QTY, so shipped or part-shipped
                                // orders can still be closed.
                                result.ERROR_MSG = ovalues[0]?.ToString() + string.Format("," + R("OutboundInfoService_000077"), SysCode[StatusStr.ToString()].ToString());
                                ret.Add(result);
                                continue;
                            }
                            //反写生成批次任务(补标签)只有一个订单 由下面逻辑调用
                            if (shippingOrdermodel.ORDER_STATUS_SC == OrderStatus.PartShipped)
                            {
                                // The PartShipped check runs before the status is overwritten on
                                // the next line. The order ID is stored for the post-commit step.
                                removedIsShippedId.Add(shippingOrdermodel.SHIPPING_ORDER_ID);
                            }

                            // From here the order, its details, pick rows and stockup rows all
                            // take the Closed code, and no task cancellation is done for close.
                            shippingOrdermodel.ORDER_STATUS_SC = StatusStr;

                            var shippingOrderDetailList2 = ShippingOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var d in shippingOrderDetailList2)
                            {
                                d.ORDER_STATUS_SC = StatusStr;
                            };

                            var shippingPickDetailList2 = ShippingPickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var o in shippingPickDetailList2)
                            {
                                o.ORDER_STATUS_SC = StatusStr;
                            };

                            // Stockup rows only have their status changed here, while cancel also
                            // runs ExecuteCancelStockup for each of them.
                            var shippingStockupDetailList2 = ShippingStockupDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var s in shippingStockupDetailList2)
                            {
                                s.STOCKUP_STATUS_SC = StatusStr;
                            };

                            //处理波次订单
                            if (shippingOrdermodel.ORDER_STATUS_SC == CommonStatus.Closed && !string.IsNullOrEmpty(shippingOrdermodel.IS_WAVE) && !string.IsNullOrEmpty(shippingOrdermodel.WAVE_ID) && shippingOrdermodel.IS_WAVE == "Y")
                            {
                                wave modelWave;
                                // The wave is closed only when no other order in it is still open.
                                // For example, if wave W holds A (Closed) and B (being closed),
                                // the query finds nothing, so W is closed. If C is still open, W
                                // stays as it is.
                                if (!crudRepositoryBase.GetQueryableByQuery<shipping_order>(w => w.WAVE_ID == shippingOrdermodel.WAVE_ID && w.SHIPPING_ORDER_ID != shippingOrdermodel.SHIPPING_ORDER_ID && w.ORDER_STATUS_SC != CommonStatus.Closed).Any())
                                {
                                    modelWave = crudRepositoryBase.GetByID<wave>(new object[] { shippingOrdermodel.WAVE_ID });
                                    // The wave status is stored as a string, so the Closed code is
                                    // compared and written through ToString().
                                    if (modelWave != null && modelWave.WAVE_STATUS_SC != CommonStatus.Closed.ToString())
                                    {
                                        modelWave.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
                                        modelWave.UPDATED_BY = UserId.UserID;
                                        modelWave.UPDATED_DATE = DateTime.Now;
                                    }
                                }
                            }

                            //记录订单执行操作步骤日志信息
                            var shippingOrderid2 = ovalues[0].ToString();
                            // As in the cancel branch, the target status value is used as the step
                            // code for the process-list lookup.
                            var shippingProcessListEntity2 = ShippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderid2 && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();

                            if (shippingProcessListEntity2 != null)
                            {
                                shippingProcessListEntity2.PROCESS_STATUS = ProcessStatus.Complete;
                                shippingProcessListEntity2.EXECUTE_B_DATE = DateTime.Now;
                                shippingProcessListEntity2.EXECUTE_E_DATE = DateTime.Now;
                                CommonMethod.AutoFillModelData(shippingProcessListEntity2, unity);
                            }

                            //关闭订单
                            shippingOrdermodel.CLOSED_DATE = DateTime.Now;
                            // Close reason and closed-by are written only when closeReason is
                            // non-empty, whereas CLOSED_DATE is always set.
                            if (!string.IsNullOrEmpty(closeReason))
                            {
                                shippingOrdermodel.ORDER_CLOSE_REASON = closeReason;
                                shippingOrdermodel.ORDER_CLOSE_BY = UserId.UserID;
                            }
                            // Unlike cancel, no Extend is done. The remark is appended only when
                            // REMARK is non-empty, but the UDF row is still updated.
                            if (udfDto != null)
                            {
                                var closeUDF = crudRepositoryBase.GetByID<shipping_udf>(new object[] { shippingOrdermodel.SHIPPING_ORDER_ID });
                                if (!String.IsNullOrEmpty(udfDto.REMARK))
                                {
                                    closeUDF.SO_REMARK = closeUDF.SO_REMARK + "【关闭备注】：" + udfDto.REMARK;
                                }
                                this.AutoFillModelData(closeUDF);
                                crudRepositoryBase.Update(closeUDF);
                            }

                            // Two operation logs are written for the close, with the same message
                            // but different operation codes.
                            shippingOrderCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112",
                                "{1}" + SysCode[StatusStr.ToString()].ToString(), "CloseOrder", unity, UnitOfWork);
                            shippingOrderCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112",
                                "{1}" + SysCode[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", unity, UnitOfWork);

                            // 订单关闭后发送消息
                            shippingOrderEditDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);
                            WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shippingTransport, shippingOrderEditDTO);
                            WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, shippingOrderEditDTO);
                            WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUDF, shippingOrderEditDTO);
                            // Here the edit DTO is saved in the post-close event, whereas the
                            // cancel branch saves a separately mapped query DTO.
                            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CLOSE);
                            if (messageTool.IsRegisterPostStandardEventLog)
                            {
                                messageTool.SaveStandardPostEventLog(shippingOrderEditDTO, shippingOrdermodel.SHIPPING_ORDER_ID, null, null, false);
                            }

                            // 原状态为已出库或部分出库时，把订单明细转为 List<ShippingOrderDetailEditDTO> 赋给编辑对象
                            if (FromStatus >= OrderStatus.Shipped)
                            {
                                // The detail list is attached after the post-close event has been
                                // saved, and only when the original status was at least Shipped.
                                shippingOrderEditDTO.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(shippingOrderDetailList2);
                            }
                    }
                    else
                    {
                            // Every other target status only updates the order, its details and
                            // its pick rows, with no quantity checks and no stockup or wave
                            // handling.
                            shippingOrdermodel.ORDER_STATUS_SC = StatusStr;
                            CommonMethod.AutoFillModelData(shippingOrdermodel, unity);

                            var shippingOrderDetailList3 = ShippingOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var d in shippingOrderDetailList3)
                            {
                                d.ORDER_STATUS_SC = StatusStr;
                            };
                            var shippingPickDetailList3 = ShippingPickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                            foreach (var o in shippingPickDetailList3)
                            {
                                o.ORDER_STATUS_SC = StatusStr;
                            };

                            //记录订单执行操作步骤日志信息
                            var shippingOrderid3 = ovalues[0].ToString();
                            // The process-list step matching the target status is completed here
                            // in the same way as in the other branches.
                            var shippingProcessListEntity4 = ShippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderid3 && d.EXECUTE_OPSTEP_SC == StatusStr).FirstOrDefault();

                            if (shippingProcessListEntity4 != null)
                            {
                                shippingProcessListEntity4.PROCESS_STATUS = ProcessStatus.Complete;
                                shippingProcessListEntity4.EXECUTE_B_DATE = DateTime.Now;
                                shippingProcessListEntity4.EXECUTE_E_DATE = DateTime.Now;
                                CommonMethod.AutoFillModelData(shippingProcessListEntity4, unity);
                            }

                            shippingOrderCommonMethod.ShippingOrderOperationNew(shippingOrdermodel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112",
                                "{1}" + SysCode[StatusStr.ToString()].ToString(), "OutboundInfoService_000053", unity, UnitOfWork);

                            // This branch builds the edit DTO only for the OMS check below and
                            // saves no post event of its own.
                            shippingOrderEditDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrdermodel);
                            WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shippingTransport, shippingOrderEditDTO);
                            WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, shippingOrderEditDTO);
                            WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUDF, shippingOrderEditDTO);
                    }
                    // Each branch that reaches here has set shippingOrderEditDTO. OMS sync runs
                    // only for orders whose source code is "FromOms" and that have an OUTBOUND_ID.
                    if(shippingOrderEditDTO.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(shippingOrderEditDTO.OUTBOUND_ID))
                    {
                        // The OMS status group is computed once and passed with both OMS messages
                        // below.
                        var opDetail = shippingOrderFunction.GetShippingOrderOMSStatusGroup(unity,shippingOrderEditDTO.SHIPPING_ORDER_ID);
                        // OMS状态更新后发送消息
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OMS_ORDER_STATUS_UPDATE);
                        if (messageTool.IsRegisterPostStandardEventLog)
                        {
                            // 发送消息
                            LogEx.LogInfo("订单[" + shippingOrderEditDTO.SHIPPING_ORDER_ID + "]发送同步OMS消息开始");
                             // The OMS payload is a positional list of ten strings. Adding,
                             // removing or reordering entries shifts every later field for
                             // whatever reads it.
                             List<string> omsMessageWms = new List<string>();
                             omsMessageWms.Add("SHIPPING");
                             omsMessageWms.Add("30");
                             omsMessageWms.Add(shippingOrderEditDTO.OUTBOUND_ID);
                             omsMessageWms.Add(shippingOrderEditDTO.ORDER_STATUS_SC.ToString());
                             omsMessageWms.Add("O");
                             omsMessageWms.Add(UserId.UserID);
                             omsMessageWms.Add(""); //原始订单外加项【暂时不考虑】
                             omsMessageWms.Add("");  //包裹项暂时为空，出库单的状态不会触发包裹项的更新
                             // The API-sync flag for the order's owner is passed as its bool
                             // string form, "True" or "False".
                             omsMessageWms.Add(CommonMethod.IsApiSyncTransData(_unity, shippingOrderEditDTO.OWNER_ID).ToString());
                             omsMessageWms.Add(shippingOrderEditDTO.SHIPPING_ORDER_ID);
                            messageTool.SaveStandardPostEventLog(omsMessageWms, shippingOrderEditDTO.OUTBOUND_ID, opDetail, "OMS", false);
                            LogEx.LogInfo("订单[" + shippingOrderEditDTO.SHIPPING_ORDER_ID + "]发送同步OMS消息结束");
                        }

                        // The full order-data message is sent only when the order's original
                        // status was at least Shipped, and it uses the same OMS status group.
                        if (FromStatus >= OrderStatus.Shipped)
                        {
                            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.SHIPPING_ORDER_DATA);
                            if (messageTool.IsRegisterPostStandardEventLog)
                            {
                                Message.DTO.WMSDTO.ShippingOrderMessageDTO entity = new Message.DTO.WMSDTO.ShippingOrderMessageDTO();
                                WmsAutoMapper.Mapper.Map<shipping_order, Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingOrdermodel, entity);
                                // Each extra row is mapped onto the message entity only when it
                                // exists, so missing rows leave those fields unset.
                                if (shippingTransport != null)
                                {
                                    WmsAutoMapper.Mapper.Map<shipping_transport, Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingTransport, entity);
                                }
                                if (shippingTradePartner != null)
                                {
                                    WmsAutoMapper.Mapper.Map<shipping_trade_partner, Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingTradePartner, entity);
                                }
                                if (shippingUDF != null)
                                {
                                    WmsAutoMapper.Mapper.Map<shipping_udf, Message.DTO.WMSDTO.ShippingOrderMessageDTO>(shippingUDF, entity);
                                }
                                // These fixed values are written after mapping, so they override
                                // anything the maps put in the same fields.
                                entity.OPERATION_TYPE = "O";
                                entity.OMS_ORDER_STATUS = "30";
                                entity.USER_ID = UserId.UserID;
                                messageTool.SaveStandardPostEventLog(entity, shippingOrderEditDTO.OUTBOUND_ID, opDetail, "OMS", false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception adds this order's result, which makes the batch uncommittable.
                    // The handler itself indexes SysCode with StatusStr, so a status missing from
                    // that dictionary throws again and leaves the method.
                    result.ERROR_MSG = ovalues[0]?.ToString() + string.Format("," + "{0}" + R("OutboundInfoService_000081") + ";", SysCode[StatusStr.ToString()].ToString()) + ex.Message;
                    ret.Add(result);
                }
            }

            // The batch is all-or-nothing: one failed or unknown order means nothing is committed
            // and no event log is sent, even for orders that passed.
            if (ret.Count == 0)
            {
                unitOfWorkWrap.Commit();
                // Event logs are sent only after the commit succeeds, through a MessageTool
                // resolved from this service's own Unity.
                this.Unity.Resolve<MessageTool>().SendEventLog(this.Unity);
            }
            //创建ISsueHandQty
            if (ret.Count == 0 && removedIsShippedId.Any())
            {
                // This step runs only after a successful commit, so anything it reports is
                // appended to a batch whose status changes are already saved.
                var returnresult = CreateIntransitAndReceipt(removedIsShippedId);
                if (returnresult.Any())
                    ret.AddRange(returnresult);
            }
            // An empty list means every order was updated and committed.
            return ret;
        }
    }
}
