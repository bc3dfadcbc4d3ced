/*
 * Cancels inbound receipts and turns a receipt into a reversing shipping order. CancelReceipt
 * sends manual cancellations to CancelReceiptNew, which delegates to the receipt application
 * service. Calls with notManualCancel set run an inline path instead: in one unit of work it
 * cancels each New receipt with its details, rewrites its process steps, writes an operation
 * record and an event log, and asks the appointment service to cancel any linked appointment,
 * committing only if no error text built up. ShippingReversalOrderData validates the receipt
 * type's configured shipping type, then saves a fresh shipping order copied from the receipt.
 * GetOrderType maps a receipt type through its code definition.
 */
using SCM.WMS7.Service.Common;
using OrderProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO;
using FENLARIA.WMS7.DTO.Api;
using FENLARIA.WMS7.DTO.Api.IDataUnit;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Layout;
using FENLARIA.WMS7.DTO.Paging;
using FENLARIA.WMS7.DTO.PrintTemplate;
using FENLARIA.WMS7.DTO.Query;
using FENLARIA.WMS7.DTO.ShareData.Api;
using FENLARIA.WMS7.DTO.WeiXinInterface;
using FENLARIA.WMS7.Message.IDataUnit.NetCore;
using FENLARIA.WMS7.Model;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Proxy;
using FENLARIA.WMS7.Proxy.ApiDataDTO;
using FENLARIA.WMS7.Proxy.ThirdParty;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.Processor;
using FENLARIA.WMS7.Service.Inbound;
using FENLARIA.WMS7.Service.Outbound;
using FENLARIA.WMS7.Service.Tools;


namespace FENLARIA.WMS7.Service
{
    /// <summary>
    /// 功能描述：入库信息处理服务类
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Cancelling user id shared by both cancel paths: it becomes CancelUserId in the processor
        /// options, and when non-empty it overwrites ORDER_CANCELLED_BY on the inline path, even
        /// after a reason set it to the login user.
        /// </summary>
        private string _cancelBy;

        #region 取消入库新旧版本兼容


        /// <summary>
        /// 取消入库
        /// </summary>
        /// <param name="keyValues">入库单列表</param>
        /// <param name="unity">unity信息</param>
        /// <param name="notManualCancel">是否非手工取消,用于同步服务处理取消入库单</param>
        /// <param name="udfEditDTO">自定义信息DTO</param>
        /// <param name="reason">取消原因编码</param>
        /// <returns>操作的结果</returns>
        public string CancelReceipt(List<object[]> keyValues, IWmsWorkContext unity, bool notManualCancel = false, ReceiptUdfEditDTO udfEditDTO = null, string? reason = null)
        {
            // The default (notManualCancel false) always takes the processor path and returns
            // here; everything below runs only for synchronization-driven cancellations.
            if (!notManualCancel)
            {
                UDFSettingDTO? udfSettingDTO = null;
                if (udfEditDTO != null)
                {
                    udfSettingDTO = new UDFSettingDTO();
                    // UDF values are copied into the settings DTO only when given; the "R_"
                    // argument lines up with the receipt UDF names such as R_UDF1, otherwise Udf
                    // stays null in the options.
                    udfSettingDTO.Extend<UDFSettingDTO, ReceiptUdfEditDTO>(udfEditDTO, "", false, "R_");
                }
                OrderProcessor.ReceiptCancelProcessOptions options = new OrderProcessor.ReceiptCancelProcessOptions()
                {
                    CancelReason = reason,
                    CancelUserId = _cancelBy,
                    Udf = udfSettingDTO
                };

                // Returns the empty string, which callers read as success; failures from the
                // processor path come out as exceptions, not as text.
                return CancelReceiptNew(keyValues, unity, options);
            }

            var loginUser = UserContext.GetLoginUser();
            var result = string.Empty;
            var repository = unity.Resolve<CrudRepository<receipt>>();
            var trade = unity.Resolve<CrudRepository<receipt_trade_partner>>();
            var rd = unity.Resolve<CrudRepository<receipt_detail>>();
            var rp = unity.Resolve<CrudRepository<receipt_process>>();
            var rplRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            // All repository changes below share this unit of work and are persisted together by
            // the single Commit at the end of the method.
            var respository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var common = unity.Resolve<InboundCommonMethod>();
            var funs = unity.Resolve<InboundFunction>();
            var commonRepository = unity.Resolve<CrudRepositoryBase>();
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            // User, session id and warehouse are read once before the loop so the background
            // event-log task uses values captured here.
            var whModel = CommonMethod.GetWh(unity);
            // Each key is one receipt: the whole array is the primary key for GetByID, and key[0]
            // is taken as RECEIPT_ID for the detail, step and process lookups.
            foreach (var key in keyValues)
            {
                try
                {
                    var receiptmodel = repository.GetByID(key);
                    if (receiptmodel == null)
                    {
                        // Returns at once, so remaining keys are not processed and Commit is never
                        // reached for receipts already changed in this call.
                        return C.R("InboundInfoService_000020");
                    }

                    if (!notManualCancel && !string.IsNullOrEmpty(receiptmodel.FROM_WH_ID))
                    {
                        return receiptmodel.RECEIPT_ID + C.R("InboundInfoService_000091");
                    }

                    // The pre-cancel status is kept so the event payload at the end reports the
                    // status the receipt had before cancelling.
                    var oldstatus = receiptmodel.RECEIPT_STATUS_SC.ToString();
                    // Only receipts still in New status are cancelled; any other status falls
                    // through to the non-new branch below.
                    if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New))
                    {
                        receiptmodel.RECEIPT_STATUS_SC = CommonStatus.Cancelled;

                        //手动取消需要原因
                        if (!string.IsNullOrEmpty(reason))
                        {
                            // A reason records the login user as canceller; the _cancelBy check
                            // after this overrides that user when set.
                            receiptmodel.ORDER_CANCELLATION_REASON = reason;
                            receiptmodel.ORDER_CANCELLED_BY = loginUser.UserID;
                        }

                        //取消日志耦合代码
                        if (!string.IsNullOrEmpty(_cancelBy))
                        {
                            receiptmodel.ORDER_CANCELLED_BY = _cancelBy;
                        }

                        AutoFillModelData(receiptmodel);
                        var receiptid = key[0].ToString();
                        var rds = rd.GetByQuery(d => d.RECEIPT_ID == receiptid);
                        foreach (var item in rds)
                        {
                            item.RECEIPT_STATUS_SC = CommonStatus.Cancelled;
                            AutoFillModelData(item);
                        }

                        var rpruns = rplRepository.GetByQuery(d => d.RECEIPT_ID == receiptid);
                        foreach (var item in rpruns)
                        {
                            // Steps already Cancelled or still New are closed as Complete, filling
                            // begin and end dates with now only when they are null or MinValue;
                            // every other step is reset to New with both dates cleared.
                            if (item.EXECUTE_RPSTEP_SC == CommonStatus.Cancelled || item.EXECUTE_RPSTEP_SC == CommonStatus.New)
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
                        }

                        var rpmodel = rp.GetByID(receiptid);
                        if (rpmodel != null)
                        {
                            // The operation flow string is recomputed from the step list just
                            // updated, so the step edits must come first.
                            rpmodel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptid, rpmodel.RECEIPT_OPERATION_FLOW, rpruns, "IN", false);
                        }

                        // 添加单据操作日志
                        common.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", "{1} {2}", "BaseInfoService_000066,InboundInfoService_000333", unity, respository, null);

                        // 取消入库单事件
                        var tpmodel = trade.GetByID(receiptid);
                        // The event DTO is built from the receipt, then overlaid with the trade
                        // partner fields when a partner row exists.
                        var rDto = new ReceiptEditDTO();
                        WmsAutoMapper.Mapper.Map(receiptmodel, rDto);
                        if (tpmodel != null)
                        {
                            WmsAutoMapper.Mapper.Map(tpmodel, rDto);
                        }

                        // Given UDF values are written to the stored receipt_udf row, and the
                        // updated row is mapped into the event DTO as well.
                        if (udfEditDTO != null)
                        {
                            var udf = commonRepository.Get<receipt_udf>(p => p.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                            udf.Extend(udfEditDTO);
                            CommonMethod.AutoFillModelData(udf, unity, true, true, null);
                            commonRepository.Update<receipt_udf>(udf);
                            WmsAutoMapper.Mapper.Map(udf, rDto);
                        }

                        // Restores the old status on the DTO after mapping, since the entity
                        // already holds Cancelled.
                        rDto.RECEIPT_STATUS_SC = oldstatus;
                        // The event log is handed to ScopedTask.Run with a serialized copy of the
                        // DTO taken inside the lambda, and it uses the user, session and warehouse
                        // captured before the loop.
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("WMS", "入库单取消", Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(rDto, false), user, userssid, null, null, null, null, whModel, false, false);
                        });

                        // The external appointment cancellation has its own try, so a failure
                        // there is only logged and does not add error text or block the commit.
                        try
                        {
                            if (!string.IsNullOrEmpty(rDto.APPOINTMENT_ORDER_ID))
                            {
                                var client = SCMAMSClinet.GetInstance();
                                var args = new BatchArgs
                                {
                                    Ids = new string[] { rDto.APPOINTMENT_ORDER_ID }
                                };
                                var batchResult = client.CancelAppointmentOrder(args);
                                if (batchResult == null || batchResult.Result == null || batchResult.Result.Count() == 0)
                                {
                                    LogEx.LogInfo(C.R("InboundInfoService_000093"));
                                }

                                var apiResult = batchResult.Result.First();
                                if (!apiResult.Type)
                                {
                                    LogEx.LogInfo(C.R("InboundInfoService_000094") + apiResult.Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo(C.R("InboundInfoService_000095") + ex.Message);
                        }
                        // Skips the not-new message because this receipt was cancelled.
                        continue;
                    }

                    if (!notManualCancel)
                    {
                        result += key[0]?.ToString() + "," + C.R("InboundInfoService_000096"); //单据{0}不是新增状态,不可以取消
                    }
                }
                catch (Exception ex)
                {
                    // An exception for one key is turned into error text and the loop goes on with
                    // the next key; the text alone is enough to stop the commit.
                    result = result + key[0]?.ToString() + "," + C.R("InboundInfoService_000021") + ":" + ex.Message; //单据{0}取消失败
                }
            }

            // Commits only when every key succeeded. Example: keys A and B, A cancels and B
            // throws; result becomes "B," plus the failure text and message, Commit is skipped,
            // and A's changes are not saved by this method.
            if (string.IsNullOrEmpty(result))
            {
                respository.Commit(true);
            }

            return result;
        }

        /// <summary>
        /// 取消入库(新版): the receipts (key[0] = RECEIPT_ID) are cancelled through the cancel processor by
        /// ReceiptAppService.CancelReceipt (lock, cancel, operation record, commit, messages). An error throws;
        /// the empty string is the success result, as in CancelReceipt.
        /// </summary>
        private string CancelReceiptNew(List<object[]> keyValues, IWmsWorkContext unity, OrderProcessor.ReceiptCancelProcessOptions options)
        {
            // Only key[0] of each array is passed on, converted to a string; locking, cancelling,
            // recording and committing all happen inside the application service.
            unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.ReceiptAppService>().CancelReceipt(keyValues.Select(n => Convert.ToString(n[0])).ToList(), options);
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Builds one shipping order from receipt id and saves it through the outbound service,
        /// throwing BusinessException when the receipt type's configuration does not support a
        /// reversal.
        /// </summary>
        private List<object> ShippingReversalOrderData(string id, IWmsWorkContext unity)
        {
            CrudRepository<receipt> receiptRepository = unity.Resolve<CrudRepository<receipt>>(); //入库单对象
            CrudRepository<sys_code_detail> sysCodeRepository = unity.Resolve<CrudRepository<sys_code_detail>>();
            var outboundService = unity.Resolve<SCM.WMS7.Service.OutboundInfoService>();
            var result = new List<object>();
            var shippingodrder = new ShippingOrderEditDTO();
            CrudRepository<shipping_order> shippingRepository = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<owner> ownerRespository = unity.Resolve<CrudRepository<owner>>();
            var commonService = unity.Resolve<OutboundCommonMethod>();
            CrudRepository<owner_op_setting> ownerOpSetRepository = unity.Resolve<CrudRepository<owner_op_setting>>();
            //转出库的方法
            receipt receiptmodel = receiptRepository.GetByID(id);
            owner ownerModel = ownerRespository.GetByID(receiptmodel.OWNER_ID);
            // The receipt type's code row (type ReceiptType) carries in SCD_UDF2 the shipping
            // order type used for the reversal.
            var sysCodeTypeDetailModel = sysCodeRepository.Get(s => s.SYS_CODE_TYPE == "ReceiptType" && s.SYS_CODE == receiptmodel.RECEIPT_TYPE_SC);
            if (sysCodeTypeDetailModel != null && string.IsNullOrEmpty(sysCodeTypeDetailModel.SCD_UDF2))
            {
                throw new BusinessException(C.R("来源订单" + id + "订单类型代码自定义2字段没有维护冲销单所需的出库类型，请前往维护！"));
            }
            // The configured SCD_UDF2 must itself exist as a ShippingOrderType code.
            if (sysCodeRepository.Get(s => s.SYS_CODE == sysCodeTypeDetailModel.SCD_UDF2 && s.SYS_CODE_TYPE == "ShippingOrderType") == null)
            {
                throw new BusinessException(C.R("来源订单" + id + "订单类型自定义2字段所维护的出库类型不存在！"));
            }
            // The owner must have an operation setting for that shipping type, otherwise no
            // outbound flow exists for the new order.
            if (ownerOpSetRepository.Get(s => s.OWNER_ID == receiptmodel.OWNER_ID && s.ORDER_TYPE_SC == sysCodeTypeDetailModel.SCD_UDF2) == null)
            {
                throw new BusinessException(C.R("当前所创建的单子没有对应的出库流程！"));
            }
            shippingodrder.ORDER_TYPE_SC = sysCodeTypeDetailModel.SCD_UDF2;
            // Order id is the owner's SO_ALPHA_PREFIX (empty when the owner is missing) followed
            // by the next SHIPPING_ORDER number; prefix "AB" and number "0001" give "AB0001".
            shippingodrder.SHIPPING_ORDER_ID = (ownerModel != null ? ownerModel.SO_ALPHA_PREFIX : "") + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", null); //出库单单号
            shippingodrder.OWNER_ID = receiptmodel.OWNER_ID; //货主编号
            shippingodrder.EXTERNAL_ORDER_ID = receiptmodel.EXTERNAL_RECEIPT_ID; //外部订单号
            shippingodrder.EXTERNAL_ORDER_ID2 = receiptmodel.EXTERNAL_RECEIPT_ID2; //外部订单号2
            // Receipt inbound id is carried over as the outbound id, linking the reversal to the
            // original receipt.
            shippingodrder.OUTBOUND_ID = receiptmodel.INBOUND_ID;
            shipping_trade_partner trade = new shipping_trade_partner();
            // Trade partner and transport data are copied into new shipping entities, re-keyed to
            // the new order id, then mapped onto the DTO.
            trade.Extend(receiptmodel.receipt_trade_partner);
            trade.SHIPPING_ORDER_ID = shippingodrder.SHIPPING_ORDER_ID;
            WmsAutoMapper.Mapper.Map(trade, shippingodrder);
            shipping_transport tran = new shipping_transport();
            tran.Extend(receiptmodel.receipt_transport);
            tran.SHIPPING_ORDER_ID = shippingodrder.SHIPPING_ORDER_ID;
            WmsAutoMapper.Mapper.Map(tran, shippingodrder);
            // Receipt UDF1 to UDF30 and the remark are copied one to one into the shipping order
            // UDF fields.
            shippingodrder.SO_UDF1 = receiptmodel.receipt_udf.R_UDF1;
            shippingodrder.SO_UDF2 = receiptmodel.receipt_udf.R_UDF2;
            shippingodrder.SO_UDF3 = receiptmodel.receipt_udf.R_UDF3;
            shippingodrder.SO_UDF4 = receiptmodel.receipt_udf.R_UDF4;
            shippingodrder.SO_UDF5 = receiptmodel.receipt_udf.R_UDF5;
            shippingodrder.SO_UDF6 = receiptmodel.receipt_udf.R_UDF6;
            shippingodrder.SO_UDF7 = receiptmodel.receipt_udf.R_UDF7;
            shippingodrder.SO_UDF8 = receiptmodel.receipt_udf.R_UDF8;
            shippingodrder.SO_UDF9 = receiptmodel.receipt_udf.R_UDF9;
            shippingodrder.SO_UDF10 = receiptmodel.receipt_udf.R_UDF10;
            shippingodrder.SO_UDF11 = receiptmodel.receipt_udf.R_UDF11;
            shippingodrder.SO_UDF12 = receiptmodel.receipt_udf.R_UDF12;
            shippingodrder.SO_UDF13 = receiptmodel.receipt_udf.R_UDF13;
            shippingodrder.SO_UDF14 = receiptmodel.receipt_udf.R_UDF14;
            shippingodrder.SO_UDF15 = receiptmodel.receipt_udf.R_UDF15;
            shippingodrder.SO_UDF16 = receiptmodel.receipt_udf.R_UDF16;
            shippingodrder.SO_UDF17 = receiptmodel.receipt_udf.R_UDF17;
            shippingodrder.SO_UDF18 = receiptmodel.receipt_udf.R_UDF18;
            shippingodrder.SO_UDF19 = receiptmodel.receipt_udf.R_UDF19;
            shippingodrder.SO_UDF20 = receiptmodel.receipt_udf.R_UDF20;
            shippingodrder.SO_UDF21 = receiptmodel.receipt_udf.R_UDF21;
            shippingodrder.SO_UDF22 = receiptmodel.receipt_udf.R_UDF22;
            shippingodrder.SO_UDF23 = receiptmodel.receipt_udf.R_UDF23;
            shippingodrder.SO_UDF24 = receiptmodel.receipt_udf.R_UDF24;
            shippingodrder.SO_UDF25 = receiptmodel.receipt_udf.R_UDF25;
            shippingodrder.SO_UDF26 = receiptmodel.receipt_udf.R_UDF26;
            shippingodrder.SO_UDF27 = receiptmodel.receipt_udf.R_UDF27;
            shippingodrder.SO_UDF28 = receiptmodel.receipt_udf.R_UDF28;
            shippingodrder.SO_UDF29 = receiptmodel.receipt_udf.R_UDF29;
            shippingodrder.SO_UDF30 = receiptmodel.receipt_udf.R_UDF30;
            shippingodrder.SO_REMARK = receiptmodel.receipt_udf.R_REMARK;

            // The new order starts as a manual, New order with zero totals and every flag set to
            // "N", so nothing from the receipt's progress carries over.
            shippingodrder.ORDER_FROM_SC = "FromManual"; //订单来源
            shippingodrder.ORDER_STATUS_SC = CommonStatus.New.ToString(); //单据状态
            shippingodrder.TOTAL_ALLOCATED_QTY = 0; //总配货量
            shippingodrder.TOTAL_AMOUNT = 0; //总金额
            shippingodrder.TOTAL_CASE_QTY = 0; //总箱数
            shippingodrder.TOTAL_GROSS_WGT = 0; //总毛重
            shippingodrder.TOTAL_INVOICE_AMOUNT = 0; //发票总金额
            shippingodrder.TOTAL_NET_WGT = 0; //总净重
            shippingodrder.TOTAL_ORDER_QTY = 0; //订单总数
            shippingodrder.TOTAL_ORIGINAL_QTY = 0; //总订单原订量
            shippingodrder.TOTAL_PICKED_QTY = 0; //总拣货量
            shippingodrder.TOTAL_PREALLOCATED_QTY = 0; //总已拣配量
            shippingodrder.TOTAL_REVIEWED_QTY = 0; //总复核量
            shippingodrder.TOTAL_SHIPPED_QTY = 0; //总已拣配量
            shippingodrder.TOTAL_STOCKUP_QTY = 0; //总已备货量
            shippingodrder.TOTAL_REP_QTY = 0; //总项次数
            shippingodrder.TOTAL_REP_CONFIRM_QTY = 0; //总项次数
            shippingodrder.TOTAL_VOLUME = 0; //总体积
            shippingodrder.IS_WAVE = "N"; //是否已经生成波次
            shippingodrder.IS_CANCEL = "N"; //是否已经取消
            shippingodrder.IS_BILLING = "N"; //是否已开票 
            shippingodrder.IS_EDI_SYNC = "N"; //是否EDI已回传 
            shippingodrder.IS_EDI_SYNC_T = "N";
            shippingodrder.IS_INVOICE_PRINT = "N";  //是否明细表已经打印
            shippingodrder.IS_PRINT = "N";  //是否配货单已经打印
            shippingodrder.IS_RECEIPT_PRINT = "N";  //是否交接单已经打印
            shippingodrder.PREALLOCATED_STATUS_SC = CommonStatus.New.ToString(); //是否已预配货已分配
            shippingodrder.STOCKUP_STATUS_SC = CommonStatus.New.ToString(); //是否备货完成
            shippingodrder.SHIPPING_STATUS_SC = CommonStatus.New.ToString();  //发运状态
            shippingodrder.ACTUAL_SHIP_DATE = null; //实际发货时间
            shippingodrder.EXPENSE_CHARGE_DATE = null; //费用出账日期
            shippingodrder.CLOSED_DATE = null; //发运完成日期
            shippingodrder.CREATED_DATE = null; //创建时间
            shippingodrder.ORDER_DATE = DateTime.Now; //订单时间
            shippingodrder.REQUEST_ARRIVAL_DATE = null; //要求到货时间
            // Requested ship date is set to DateTime.MinValue while the other optional dates stay
            // null.
            shippingodrder.REQUEST_SHIP_DATE = DateTime.MinValue; //要求发货日期
            shippingodrder.LOC_CONVERGE = null;
            shippingodrder.WAVE_ACTION_ID = string.Empty; //波次ID
            shippingodrder.WAYBILL_NO = string.Empty; //运单编号
            shippingodrder.SO_ID = string.Empty; //运单编号
            // Defaults are applied after every field is set, on the finished DTO.
            CommonMethod.SetDefaultValueForNoCopy<ShippingOrderEditDTO>(shippingodrder);
            result.Add(shippingodrder);
            // Saves the one-element list and returns the save result unchanged.
            return outboundService.SaveShippingOrder("", result, unity, null, false, false, null, true);
        }



        /// <summary>
        /// 获取订单类型——双重转换
        /// </summary>
        /// <param name="receiptInfo"></param>
        /// <returns></returns>
        private string GetOrderType(receipt receiptInfo, List<sys_code_detail> sysCodes)
        {
            // Returns the matching code's SCD_UDF3 when it is non-empty, else the receipt type
            // itself: type "X" whose code row has SCD_UDF3 "Y" gives "Y", and "X" with no matching
            // row gives "X".
            var receiptType = receiptInfo.RECEIPT_TYPE_SC;

            // Matching uses SYS_CODE only, so the given list should hold codes of a single type;
            // with duplicates the first one wins.
            var orderTypeDefinition = sysCodes.FirstOrDefault(n => n.SYS_CODE == receiptType);
            if (orderTypeDefinition != null && !string.IsNullOrEmpty(orderTypeDefinition.SCD_UDF3))
            {
                receiptType = orderTypeDefinition.SCD_UDF3;
            }
            return receiptType;
        }
    }
}
