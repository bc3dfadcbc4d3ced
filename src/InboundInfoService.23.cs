/*
 * Confirms arrival quantities on receipt lines and cancels receipts, each inside one database
 * transaction that either commits everything or rolls back. ArrivalQtyExceute checks each selected
 * line against its expected quantity and the running confirmed total kept in RD_UDF10. It then
 * writes QC detail rows, raises that total and advances the receipt's flow, returning a Y/N result
 * per line. CancelReceipt walks a list of receipt keys and cancels each receipt still in New
 * status, with its lines and process steps. It also logs the cancellation, notifies the
 * appointment service and, for "YK" receipts, cancels the matching shipping orders.
 */
using SCM.WMS7.DTO;
using System;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.Message.DTO;
using Autofac;
using System.Data;
using Quantum.Applications;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.CommonConstant;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.SqlBuilderEx;
using Quantum.FrameWorkCore.MultiLanguage;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.QM;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    ///  入库单
    /// </summary>
    public partial class InboundInfoService:BaseService, IInboundInfoService
    {
        /// <summary>
        /// 到货量确认
        /// </summary>
        /// <returns></returns>
        public List<DTO.Other.SyncResult> ArrivalQtyExceute()
        {
            // Holds one result per line examined: IS_OK "Y" for confirmed lines and "N" with a
            // message for rejected ones, so a rejected line never stops the others.
            List<DTO.Other.SyncResult> rsontRs = new List<DTO.Other.SyncResult>();
            // receiptId, lineIds and ArrivalQty are read from the instance rather than passed in,
            // so they must be set before this is called.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crudV_ReceiptList = unity.Resolve<CrudRepository<v_receipt_list>>();
            var crudV_ReceiptDetailList = unity.Resolve<CrudRepository<v_receipt_detail_list>>();
            var crudReceiptDetailUdf = unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var crudQc = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.qc_detail>>();
            var fun = unity.Resolve<Inbound.InboundFunction>();
            var receiptModel = crudV_ReceiptList.GetByQuery(x => x.RECEIPT_ID == receiptId).FirstOrDefault();

            var receiptDetailModels = crudV_ReceiptDetailList.GetByQuery(x => x.RECEIPT_ID == receiptId);
            var udfs = crudReceiptDetailUdf.GetByQuery(x => x.RECEIPT_ID == receiptId);
            // A null lineIds means every line of the receipt is considered; otherwise only lines
            // whose LINE_ID is in the list.
            if (lineIds != null)
            {
                receiptDetailModels = receiptDetailModels.Where(x => lineIds.Contains(x.LINE_ID)).ToList();
            }
            List<qc_detail> qcDetail = new List<qc_detail>();
            // Lines whose RECEIPT_STATUS_SC is in this list are rejected with
            // InboundInfoService_Check20 before any quantity check.
            List<int> canAdd = new List<int>() { 150, 160 };
            decimal mysqlInt;
            mysqlInt = 0;
            // New QC detail line numbers continue from the highest existing LINE_ID for this
            // receipt, or from 0 if it has none. For example, with an existing maximum of 3, the
            // next two confirmed lines get 4 and 5.
            var oldMaxLineId = _crud.GetQueryableByQuery<qc_detail>(d => d.RECEIPT_ID == receiptId);
            if (oldMaxLineId.Any())
            {
                mysqlInt = oldMaxLineId.Max(d => d.LINE_ID);
            }
            // Everything from here to the commit, including the QC header, the UDF updates and the
            // flow step, shares one ReadCommitted transaction.
            using (var tran = uow.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // One QC header is built per call and shared by all QC detail rows created
                    // below.
                    var qcModel = CreatQC(receiptModel);

                    foreach (var receiptDetail in receiptDetailModels)
                    {
                        //新单不允许确认
                        if (canAdd.Contains(receiptDetail.RECEIPT_STATUS_SC))
                        {
                            rsontRs.Add(new DTO.Other.SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = receiptDetail.RECEIPT_ID,
                                DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = C.R("InboundInfoService_Check20")
                            });
                            continue;
                        }
                        // RD_UDF10 holds the quantity already confirmed for the line; empty counts
                        // as 0 and a non-numeric value rejects the line with Check21.
                        if (!decimal.TryParse(string.IsNullOrEmpty(receiptDetail.RD_UDF10) ? "0" : receiptDetail.RD_UDF10, out var rd_udf10))
                        {
                            rsontRs.Add(new DTO.Other.SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = receiptDetail.RECEIPT_ID,
                                DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = C.R("InboundInfoService_Check21")
                            });
                            continue;
                        }
                        // A line whose confirmed total already reaches its expected quantity has
                        // nothing left to confirm and is rejected with Check22.
                        if (receiptDetail.EXPECTED_QTY - rd_udf10 <= 0)
                        {
                            rsontRs.Add(new DTO.Other.SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = receiptDetail.RECEIPT_ID,
                                DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = C.R("InboundInfoService_Check22")
                            });
                            continue;
                        }
                        // Rejects a confirmation that would push the total past the expected
                        // quantity. With expected 100, confirmed 30 and ArrivalQty 80, the result
                        // is 100 - 110 < 0, so the line is refused with Check23.
                        if (receiptDetail.EXPECTED_QTY - (rd_udf10 + ArrivalQty) < 0)
                        {
                            rsontRs.Add(new DTO.Other.SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = receiptDetail.RECEIPT_ID,
                                DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = C.R("InboundInfoService_Check23")
                            });
                            continue;
                        }
                        // A positive ArrivalQty is confirmed as given; otherwise the whole
                        // remainder is confirmed. With expected 100 and confirmed "30", ArrivalQty
                        // 0 gives 70, while ArrivalQty 20 gives 20.
                        var QtyE = ArrivalQty > 0 ? ArrivalQty : Convert.ToDecimal(receiptDetail.EXPECTED_QTY) - Convert.ToDecimal(string.IsNullOrEmpty(receiptDetail.RD_UDF10) ? "0" : receiptDetail.RD_UDF10);

                        // The pre-increment hands each new QC row the next free line number.
                        qcDetail.Add(BuildQcDetail(receiptModel, qcModel, receiptDetail, ++mysqlInt, QtyE));
                        // The running total is written to the receipt_detail_udf row, not the
                        // view. If no UDF row matches the line, the dereference throws and the
                        // whole call rolls back through the catch below.
                        var udf = udfs.FirstOrDefault(x => x.LINE_ID == receiptDetail.LINE_ID);
                        udf.RD_UDF10 = (Convert.ToDecimal(string.IsNullOrEmpty(udf.RD_UDF10) ? "0" : udf.RD_UDF10) + QtyE).ToString();
                        crudReceiptDetailUdf.Update(udf);
                        rsontRs.Add(new DTO.Other.SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = receiptDetail.RECEIPT_ID,
                            DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                            IS_OK = "Y"
                        });
                    }
                    // The QC rows are inserted in one batch, and only when at least one line
                    // passed.
                    if (qcDetail.Any())
                        crudQc.BatchInsert(qcDetail.ToArray());

                    //流程激活
                    fun.DoUdfNextFlow(unity, new List<string>() { receiptId });
                    // The unit of work saves its tracked changes before the underlying transaction
                    // is committed.
                    uow.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Errors from the reset or rollback are only logged, so the original failure
                    // is the one reported to the caller.
                    try
                    {
                        uow.Reset();
                        tran.Rollback();
                    }
                    catch (Exception resetEx)
                    {
                        LogEx.LogDebug(resetEx.Message);
                    }
                    // Any failure, including a missing UDF row, is rethrown as a BusinessException
                    // carrying only the original message.
                    throw new BusinessException(ex.Message);
                }
            }
            // Rejected lines appear here as "N" results; they do not throw.
            return rsontRs;
        }

        /// <summary>
        /// trans类传入wmsContext就可以
        /// nontrans类传入scmContext就可以
        /// 取消实际单据 并记录取消事件
        /// </summary>
        /// <returns></returns>
        public string CancelReceipt(List<object[]> keyValues, IWmsWorkContext unity, bool notManualCancel = false, DTO.Edit.ReceiptUdfEditDTO udfEditDTO = null, string reason = null)
        {
            // The user and session ID are read on the calling thread, so the background event-log
            // task below uses these captured values.
            var user = UserContext.GetLoginUser();
            string result = string.Empty;
            var crudReceipt = unity.Resolve<CrudRepository<receipt>>();
            var crudReceiptTP = unity.Resolve<CrudRepository<receipt_trade_partner>>();
            var crudReceiptDetail = unity.Resolve<CrudRepository<receipt_detail>>();
            var crudReceiptProcess = unity.Resolve<CrudRepository<receipt_process>>();
            var crudRPV = unity.Resolve<CrudRepository<receipt_process_list>>();
            var crudShippingOrder = unity.Resolve<CrudRepository<shipping_order>>();
            var crudShippingOrderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var receiptCommonMethod = unity.Resolve<Inbound.InboundCommonMethod>();
            var inboundFunction = unity.Resolve<Inbound.InboundFunction>();

            var crudUdf = unity.Resolve<CrudRepositoryBase>();
            SCM.RoleManage.DTO.WHConfigQueryDTO whModel = Common.CommonMethod.GetWh(unity);
            // A single transaction covers all keys, and it is committed only if no key produced
            // any message.
            var tran = uow.DataContext.Database.BeginTransaction();
            UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            try
            {
                // Each key is the primary key passed to GetByID; key[0] is also used as the
                // receipt ID string.
                foreach (var key in keyValues)
                {
                    try
                    {
                        var receiptmodel = crudReceipt.GetByID(key);
                        // Returning here leaves the method without committing; the finally block
                        // disposes the transaction, so changes made for earlier keys are not
                        // committed.
                        if (receiptmodel == null)
                        {
                            return C.R("InboundInfoService_000020");
                        }
                        // For a manual cancel, a receipt with a source warehouse (FROM_WH_ID)
                        // cannot be cancelled, and the whole call stops with that message.
                        if (!notManualCancel && !string.IsNullOrEmpty(receiptmodel.FROM_WH_ID))
                        {
                            return receiptmodel.RECEIPT_ID + C.R("InboundInfoService_000091");
                        }
                        // The status from before cancellation is kept, because the event record
                        // below reports it instead of Cancelled.
                        string r = receiptmodel.RECEIPT_STATUS_SC.ToString();
                        if (receiptmodel.RECEIPT_STATUS_SC.Equals(DTO.Enum.ReceiptStatus.New))
                        {
                            // Only receipts in New status are cancelled; the header and every
                            // detail line are set to Cancelled.
                            receiptmodel.RECEIPT_STATUS_SC = (int)DTO.Enum.CommonStatus.Cancelled;

                            if (!string.IsNullOrEmpty(reason))
                            {
                                receiptmodel.ORDER_CANCELLATION_REASON = reason;
                                receiptmodel.ORDER_CANCELLED_BY = user.UserID;
                            }

                            AutoFillModelData(receiptmodel);

                            var receiptid = key[0].ToString();

                            //单据明细置为无效
                            var receiptDetail = crudReceiptDetail.GetByQuery(d => d.RECEIPT_ID == receiptid);
                            // Each detail line is set to Cancelled and refilled through
                            // AutoFillModelData, as the header was.
                            foreach (var c in receiptDetail)
                            {
                                c.RECEIPT_STATUS_SC = (int)DTO.Enum.CommonStatus.Cancelled;
                                AutoFillModelData(c);
                            }

                            //单据操作方法置为无效
                            var rprocessV = crudRPV.GetByQuery(d => d.RECEIPT_ID == receiptid);
                            foreach (var r1 in rprocessV)
                            {
                                // Steps whose execute status is Cancelled or New are marked
                                // Complete, and any missing or MinValue begin and end dates are
                                // set to now.
                                if (r1.EXECUTE_RPSTEP_SC == (int)DTO.Enum.CommonStatus.Cancelled || r1.EXECUTE_RPSTEP_SC == (int)DTO.Enum.CommonStatus.New)
                                {
                                    r1.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                                    r1.EXECUTE_B_DATE = r1.EXECUTE_B_DATE != null && r1.EXECUTE_B_DATE != DateTime.MinValue ? r1.EXECUTE_B_DATE : DateTime.Now;
                                    r1.EXECUTE_E_DATE = r1.EXECUTE_E_DATE != null && r1.EXECUTE_E_DATE != DateTime.MinValue ? r1.EXECUTE_E_DATE : DateTime.Now;
                                }
                                else
                                {
                                    // Any other step is reset to New with its execution dates
                                    // cleared.
                                    r1.PROCESS_STATUS = DTO.Enum.ProcessStatus.New;
                                    r1.EXECUTE_B_DATE = null;
                                    r1.EXECUTE_E_DATE = null;
                                }
                            }

                            //单据操作流程状态置为无效
                            var rprocess = crudReceiptProcess.GetByID(receiptid);
                            // The receipt's operation-flow status is recomputed from the steps
                            // just changed, using the "IN" direction.
                            if (rprocess != null)
                            {
                                rprocess.RECEIPT_OPERATION_FLOW = Common.CommonMethod.GetOperationFlowStatus(receiptid, rprocess.RECEIPT_OPERATION_FLOW,
                                    rprocessV, "IN", false);
                            }
                            // Records the cancellation in the receipt's trace through the shared
                            // unit of work, so it commits or rolls back with the rest.
                            receiptCommonMethod.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", "{1} {2}",
                                "BaseInfoService_000066,InboundInfoService_000333", unity, uow); //单据轨迹

                            //传递取消状态
                            var rtp = crudReceiptTP.GetByID(receiptid);
                            // The event DTO is filled from the receipt, then from the trade
                            // partner if there is one, then from the UDF row if an edit was
                            // supplied; later mappings can overwrite earlier ones.
                            var rDto = new DTO.Edit.ReceiptEditDTO();
                            WmsAutoMapper.Mapper.Map(receiptmodel, rDto);
                            if (rtp != null)
                            {
                                WmsAutoMapper.Mapper.Map(rtp, rDto);
                            }
                            if (udfEditDTO != null)
                            {
                                var udf = crudUdf.Get<receipt_udf>(p => p.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                                DTO.AutoMapper.Extend<receipt_udf, DTO.Edit.ReceiptUdfEditDTO>(udf, udfEditDTO);
                                Common.CommonMethod.AutoFillModelData(udf, unity);
                                crudUdf.Update(udf);

                                WmsAutoMapper.Mapper.Map(udf, rDto);
                            }

                            // Overrides the mapped status with the pre-cancel value captured
                            // earlier.
                            rDto.RECEIPT_STATUS_SC = r;

                            //为了改善aop中传过去的方法中实体属性导致取消按钮响应时间过长的问题，进行的异步调用。引起的其他问题后续自行观察。
                            ScopedTask deleSyncThread = new ScopedTask(() =>
                            {
                                // Runs outside the transaction, so the event is logged even if the
                                // cancellation is later rolled back.
                                Tools.MessageTool.SaveEventLog("WMS", "入库单取消", JsonConvert.JsonSerializer(rDto, false), user, userssid,wh:whModel);
                            });
                            // The event log runs on a background task and is not awaited before
                            // the transaction is committed.
                            deleSyncThread.Start();

                            //单据取消对接约车系统
                            try
                            {
                                // A failed or empty reply from the appointment service is only
                                // logged; it never stops the receipt from being cancelled.
                                if (!string.IsNullOrEmpty(rDto.APPOINTMENT_ORDER_ID))
                                {
                                    var res = Proxy.ThirdParty.SCMAMSClinet.GetInstance().CancelAppointmentOrder(new Proxy.ApiDataDTO.BatchArgs() { Ids = new string[] { rDto.APPOINTMENT_ORDER_ID } });
                                    //单据取消接口调取失败
                                    if (res == null || res.Result == null || res.Result.Count == 0)
                                    {
                                        LogEx.LogInfo(C.R("InboundInfoService_000093"));
                                    }
                                    //单据取消接口调取成功
                                    else
                                    {
                                        var r1Ex = res.Result.First();
                                        if (!r1Ex.Type)
                                        {
                                            LogEx.LogInfo(C.R("InboundInfoService_000094") + r1Ex.Message);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the appointment call are logged and swallowed,
                                // so they never reach the per-key catch.
                                LogEx.LogInfo(C.R("InboundInfoService_000097") + ex.Message);
                            }
                        }
                        else
                        {
                            // For a manual cancel, a receipt not in New status adds a message.
                            // That message alone blocks the commit for every key.
                            if (!notManualCancel)
                            {
                                result += key[0]?.ToString() + "," + C.R("InboundInfoService_000096");
                            }
                        }

                        //订单变取消
                        if (receiptmodel.RECEIPT_ORDER_SOURCE_SC == "YK")
                        {
                            // "YK" receipts cascade to their shipping orders whatever their
                            // status. A missing EXTERNAL_RECEIPT_ID, or no matching order details
                            // or orders, throws and is reported through the per-key catch.
                            if (string.IsNullOrEmpty(receiptmodel.EXTERNAL_RECEIPT_ID))
                            {
                                throw new BusinessException(C.R("InboundInfoService_000098"));
                            }
                            // Shipping order details are matched to the receipt by BUYER_PO equal
                            // to EXTERNAL_RECEIPT_ID, and their distinct order IDs are cancelled
                            // together.
                            var shippingOrderDetails = crudShippingOrderDetail.GetByQuery(x => x.BUYER_PO == receiptmodel.EXTERNAL_RECEIPT_ID).ToList();
                            if (shippingOrderDetails.Any())
                            {
                                var shippingOrderIds = shippingOrderDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                                var shippingOrders = crudShippingOrder.GetByQuery(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).ToList();
                                if (shippingOrders.Any())
                                {
                                    List<object[]> sokeyValues = new List<object[]>();
                                    shippingOrders.ForEach(p => sokeyValues.Add(new object[] { p.SHIPPING_ORDER_ID }));
                                    // The outbound cancel shares this unity and its unit of work,
                                    // and any text it returns is appended to result, which also
                                    // blocks the commit.
                                    result += unity.Resolve<OutboundInfoService>().CancelOrder(sokeyValues, unity, true, null, externalCall: false, cancelByInStockCancel: true);
                                }
                                else
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000099"));
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R("InboundInfoService_000099"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing key adds a "key,message" entry and the loop moves on to the
                        // next key, but that entry means nothing is committed.
                        result += key[0]?.ToString() + "," + C.R("InboundInfoService_000021") + ":" + ex.Message;
                    }
                }
                // Commit happens only when result is empty, so cancellation is all or nothing
                // across the keys.
                if (string.IsNullOrEmpty(result))
                {
                    uow.Commit(true);
                    tran.Commit();
                }
            }
            catch (Exception resetEx)
            {
                // Only exceptions that escape the per-key handling reach this point; the
                // transaction is rolled back and the exception rethrown.
                tran.Rollback();
                throw resetEx;
            }
            finally
            {
                // Disposes the transaction on every exit, including the early returns inside the
                // loop.
                tran?.Dispose();
            }

            // Empty on success; otherwise the messages for every key that failed or was refused.
            return result;
        }
    }
}
