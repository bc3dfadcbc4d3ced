/*
 * Handles the receipt quantity limit, the cost-check stage of a receipt's process, and maintenance
 * of detail UDF and LPN rows. CancelCostCheck drives the main path: Init loads the order into
 * _order, and the order must be in status 41 or 42. CostCheckBilling then inspects the lazily
 * cached Payables and Receivables, and a receivable at status 30 is reported to the message
 * service. DeleteInvoice removes the bills, CostCheckUpdateStatus rewinds the process step, and a
 * final commit follows. The billing caches read _order, so Init must run before either is first
 * touched. The remaining methods are paged searches and per-row updates.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LogHelper;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 获取最大可收货数
        /// </summary>
        /// <param name="detail">收货明细单</param>
        /// <param name="inRuleDetail">入库规则单</param>
        /// <returns>最大可收货数</returns>
        public decimal GetMaxReceivedQty(receipt_detail detail, validation_in_rule_detail inRuleDetail)
        {
            // Rejected quantity is subtracted only when the in-rule flag is "Y", and missing
            // quantities count as 0. Example: expected 10, rejected 3 and flag "Y" gives 7; any
            // other flag gives 10.
            var maxReceivedQty = (detail.EXPECTED_QTY ?? 0) - ("Y".Equals(inRuleDetail.IS_OVERAGE_VALIDATION_REJECTED) ? (detail.REJECTED_QTY ?? 0) : 0);

            // Clamped so a rejection larger than the expectation never yields a negative limit:
            // expected 5 and rejected 8 give -3, which becomes 0.
            return maxReceivedQty >= 0 ? maxReceivedQty : 0;
        }

        /// <summary>
        ///     更新成本核算流程状态
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="status"></param>
        /// <param name="IsForward"></param>
        public void CostCheckUpdateStatus(string receiptid, int status, bool IsForward)
        {
            // Init is called with the receipt id before _order is read, because this method sets
            // the order's status through it.
            Init(receiptid);
            CheckExist();
            var orderorderpro = _repo.Get<receipt_process>(o => o.RECEIPT_ID == receiptid);
            if (orderorderpro != null)
            {
                var ORPS_GUID = orderorderpro.ORPS_GUID;
                // The step to move is found through the owner's process setting for custom status
                // type "ReceiptCostCheck" with id "10". Without such a setting, or without a
                // process row, nothing changes.
                var orpset = _repo.Get<owner_rp_setting_udf>(s => s.ORPS_GUID == ORPS_GUID
                                                                  && s.CUST_STATUS_TYPE == "ReceiptCostCheck"
                                                                  && s.CUST_STATUS_ID == "10");
                if (orpset != null)
                {
                    // The step code is stored as text that may carry decimals, so it is parsed as
                    // decimal first: "30.00" becomes 30. A non-numeric value throws
                    // FormatException.
                    var ExecuteRpstepcode = Convert.ToInt32(decimal.Parse(orpset.EXECUTE_STEP_CODE));
                    //清理原有的后续流程状态
                    _inboundFunctiion.CheckReceiptStatus(_unity, receiptid, ExecuteRpstepcode, IsForward);
                    // The step list is read after CheckReceiptStatus and ordered by SEQ_NO. It is
                    // used both to find the cost-check step and to rebuild the operation flow
                    // below.
                    var allprolist = _repo.GetByQuery<receipt_process_list>(s => s.RECEIPT_ID == receiptid).OrderBy(o => o.SEQ_NO).ToList();
                    //修改主单的状态
                    var orderstatelist = allprolist.FirstOrDefault(s => s.EXECUTE_RPSTEP_SC == ExecuteRpstepcode);
                    if (orderstatelist != null)
                    {
                        if (!IsForward)
                        {
                            // Backward path: 41 marks the step as processing and keeps any
                            // existing begin date, and 42 also completes it with an end date. Any
                            // other status only changes the order status.
                            if (status == 41 || status == 42)
                            {
                                orderstatelist.EXECUTE_B_DATE = orderstatelist.EXECUTE_B_DATE == null || orderstatelist.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : orderstatelist.EXECUTE_B_DATE;
                                orderstatelist.PROCESS_STATUS = ProcessStatus.Processing;
                                if (status == 42)
                                {
                                    orderstatelist.PROCESS_STATUS = ProcessStatus.Complete;
                                    orderstatelist.EXECUTE_E_DATE = DateTime.Now;
                                }
                            }
                            _order.RECEIPT_STATUS_SC = status;
                        }
                        else
                        {
                            // Forward path, which CancelCostCheck uses; here the status argument
                            // is ignored. The step's dates are cleared, the step returns to New,
                            // and the order goes back to Received.
                            orderstatelist.EXECUTE_E_DATE = null;
                            orderstatelist.EXECUTE_B_DATE = null;
                            orderstatelist.PROCESS_STATUS = ProcessStatus.New;
                            _order.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                        }
                    }
                    // The flow is recomputed whenever the setting exists, even when no step
                    // matched the step code.
                    orderorderpro.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptid, orderorderpro.RECEIPT_OPERATION_FLOW, allprolist, "IN");
                }
            }
        }

        /// <summary>
        ///     取消成本核算
        /// </summary>
        /// <param name="receiptid"></param>
        /// <returns></returns>
        public SyncResult CancelCostCheck(string receiptid)
        {
            try
            {
                Init(receiptid);
                CheckExist();
                // Only orders in status 41 or 42 can have their cost check cancelled.
                CheckOrderStatus(41, 42);
                var user = UserContext.GetLoginUser();

                #region 成本核算单取消
                billing_receivable refrecmodel = null;
                billing_payable refpaymodel = null;

                // False means no bill of mode S100 decided the check. This happens with no bills
                // at all, or with bills at status 20 or above of other modes. DeleteInvoice below
                // runs in both branches.
                if (!CostCheckBilling(out refrecmodel, out refpaymodel))
                {
                    _order.IS_BILLING = "N";
                }
                else
                {
                    // Only a receivable already at status 30 triggers the external cancel-charge
                    // event. Its payload is a JSON string array of order, charge and user fields,
                    // using the last '.'-separated segment of WH_ID.
                    if (refrecmodel != null && refrecmodel.STATUS == 30)
                    {
                        var message = SCMMessageClinet.GetInstance().ExcuteEvent("", C.R("Processor_BillingVoucher_000018"), user.TTID,
                             JsonConvert.JsonSerializer(new string[]
                             {
                                _order.INBOUND_ID,
                                C.R("Processor_BillingVoucher_000023"),
                                _order.RECEIPT_ID,
                                refrecmodel.TOTAL_CONTRACT_CHARGE.ToString(),
                                _order.WH_ID.Split('.').LastOrDefault(),
                                refrecmodel.CHARGE_OBJECT_ID,
                                refrecmodel.CHARGE_OBJECT_NAME,
                                C.R("Processor_BillingVoucher_000019"),  //取消费用
                                user.UserID
                             }, false));
                        // A null reply is not treated as failure and the cancel continues. A reply
                        // with Flag false logs a failed operation and aborts with the returned
                        // message.
                        if (message != null)
                        {
                            if (!message.Flag)
                            {
                                SaveOperation("Processor_BillingVoucher_000019", false);
                                throw new BusinessException(C.R("Processor_BillingVoucher_000020") + message.Msg);
                            }

                            else
                            {
                                SaveOperation("Processor_BillingVoucher_000019");
                            }
                        }
                    }
                }
                DeleteInvoice();
                #endregion 成本核算单取消

                // IsForward is true, so the forward branch resets the step and the 0 passed as
                // status is never used.
                CostCheckUpdateStatus(receiptid, 0, true);

                SaveOperation("Inbound_000207");
                // DeleteInvoice has already committed its own changes. This commit carries the
                // status rewind and the operation log.
                _unitofWork.Commit();
            }
            catch (Exception ex)
            {
                // Every exception, including BusinessException from the status and billing checks,
                // comes back as a result with IS_OK "N" instead of being rethrown.
                return new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }

            return new SyncResult { IS_OK = "Y", ERROR_MSG = C.R("Inbound_000208") };
        }

        /// <summary>
        /// Loaded once for _order.RECEIPT_ID on first access and cached in _payables. Later reads
        /// return the same list, so _order must be set before the first read.
        /// </summary>
        protected List<billing_payable> Payables
        {
            get
            {
                if (_payables == null)
                {
                    _payables = _repo.GetByQuery<billing_payable>(n => n.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Inbound && n.BILLING_ORDER_ID == _order.RECEIPT_ID).ToList();
                }
                return _payables;
            }
        }
        /// <summary>
        /// Same lazy cache as Payables, for the inbound receivables of the current order.
        /// </summary>
        protected List<billing_receivable> Receivables
        {
            get
            {
                if (_receivables == null)
                {
                    _receivables = _repo.GetByQuery<billing_receivable>(n => n.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Inbound && n.BILLING_ORDER_ID == _order.RECEIPT_ID).ToList();
                }
                return _receivables;
            }
        }

        /// <summary>
        /// 成本校验
        /// </summary>
        /// <param name="refrecmodel">配送应收费单</param>
        /// <param name="refpaymodel">配送应付费单</param>
        /// <returns>true成功，false失败</returns>
        private bool CostCheckBilling(out billing_receivable refrecmodel, out billing_payable refpaymodel)
        {
            // Only bills at STATUS 20 or above are examined. Mode "10" or "30" throws, naming the
            // bill. Mode "S100" is returned through the out parameter and makes the result true.
            // Example: payables that all sit below 20 still give true with a null out value, while
            // having no bills at all gives false.
            var ischeck = false;
            refrecmodel = null;
            refpaymodel = null;

            #region 应付费用
            if (Payables.Count > 0)
            {
                var payableList = Payables.Where(n => n.STATUS >= 20)?.ToList();
                if (payableList != null && payableList.Any())
                {
                    var apiitem = payableList.FirstOrDefault(f => f.PAYMENT_MODE == "10");
                    if (apiitem != null)
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000209"), apiitem.PAYABLE_ID)));
                    }
                    apiitem = payableList.FirstOrDefault(f => f.PAYMENT_MODE == "30");
                    if (apiitem != null)
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000209"), apiitem.PAYABLE_ID)));
                    }
                    apiitem = payableList.FirstOrDefault(f => f.PAYMENT_MODE == "S100");
                    if (apiitem != null)
                    {
                        ischeck = true;
                        refpaymodel = apiitem;
                    }
                }
                else { ischeck = true; }
            }
            #endregion

            #region 应收费用
            // Receivables are checked after payables, so a payable error is raised first. Either
            // side can set the result to true, and nothing sets it back to false.
            if (Receivables.Count > 0)
            {
                var receivableList = Receivables.Where(n => n.STATUS >= 20)?.ToList();
                if (receivableList != null && receivableList.Any())
                {
                    var apiitem = receivableList.FirstOrDefault(f => f.PAYMENT_MODE == "10");
                    if (apiitem != null)
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000210"), apiitem.RECEIVABLE_ID)));
                    }
                    apiitem = receivableList.FirstOrDefault(f => f.PAYMENT_MODE == "30");
                    if (apiitem != null)
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000210"), apiitem.RECEIVABLE_ID)));
                    }
                    apiitem = receivableList.FirstOrDefault(f => f.PAYMENT_MODE == "S100");
                    if (apiitem != null)
                    {
                        ischeck = true;
                        refrecmodel = apiitem;
                    }
                }
                else { ischeck = true; }
            }
            #endregion
            return ischeck;
        }

        public void DeleteInvoice()
        {
            #region 计费单
            // Payables are removed with their detail rows and their Payable-type invoice status
            // rows, keyed by the cached ids.
            if (Payables.Count > 0)
            {
                var payableIds = (from n in Payables select n.PAYABLE_ID).ToArray();
                _repo.Delete<billing_payable>(n => payableIds.Contains(n.PAYABLE_ID));
                _repo.Delete<billing_payable_detail>(n => payableIds.Contains(n.PAYABLE_ID));
                _repo.Delete<billing_invoice_status>(n => payableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Payable);
            }
            if (Receivables.Count > 0)
            {
                var receivableIds = (from n in Receivables select n.RECEIVABLE_ID).ToArray();

                #region 删除OMS账单
                // Each receivable flagged as synced is deleted in OMS first, with one call per
                // receivable, before any local row is removed.
                foreach (var _receivable in Receivables)
                {
                    if (_receivable.IS_EDI_SYNC_OMS == "Y")
                    {
                        try
                        {
                            var oms = SCMOMSClient.GetInstance();
                            var result = oms.DeleteBillingReceivable(new BatchArgs { Ids = new string[] { _receivable.RECEIVABLE_ID } });
                            if (result != null)
                            {
                                //OMS校验MBL依赖错误，忽略错误
                                var omsreserr = result.Result.FirstOrDefault(f => !f.Type);
                                // An entry whose Type is false is an OMS error. The unit of work
                                // is reset and reloaded, and the execute info is cleared on
                                // receivable status rows above 10. The receivable is then marked
                                // status 15 with the OMS message, committed and logged, and the
                                // method aborts.
                                if (omsreserr != null)
                                {
                                    _unitofWork.ResetAndReload();
                                    foreach (var iseb in _repo.GetByQuery<billing_invoice_status>(n => receivableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Receivable).Where(w => w.STATUS > 10))
                                    {
                                        iseb.EXECUTE_DATE = null;
                                        iseb.EXECUTE_BY = null;
                                        CommonMethod.AutoFillModelData(iseb, _unity, true);
                                        _repo.Update<billing_invoice_status>(iseb);
                                    }
                                    _receivable.RECEIVABLE_REMARK = omsreserr.Message;
                                    _receivable.STATUS = 15;
                                    _repo.Update<billing_receivable>(_receivable);
                                    _unitofWork.Commit();
                                    SaveOperation("Processor_BillingVoucher_000023,Inbound_000211," + omsreserr.Message, false, "{1}{2}{3}");
                                    throw new Exception(_receivable.RECEIVABLE_ID + "," + string.Format(C.R("Processor_BillingVoucher_000016"), omsreserr.Message));
                                }
                                else
                                {
                                    // On success the sync flag is cleared and committed right
                                    // away. A later call that fails on another receivable will
                                    // then skip this one.
                                    _receivable.IS_EDI_SYNC_OMS = "N";
                                    _repo.Update(_receivable);
                                    _unitofWork.Commit();
                                    SaveOperation("Processor_BillingVoucher_000023,Inbound_000212", true, "{1}{2}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the block is logged and replaced by a generic
                            // message, including the one thrown for an OMS error above.
                            SaveOperation("Processor_BillingVoucher_000023,Inbound_000213," + ex.Message, false, "{1}{2}{3}");
                            throw new Exception(string.Format(C.R("Processor_BillingVoucher_000015")));
                        }
                    }
                }
                #endregion

                // Local receivables, details and status rows are deleted only after every OMS
                // deletion succeeded.
                _repo.Delete<billing_receivable>(n => receivableIds.Contains(n.RECEIVABLE_ID));
                _repo.Delete<billing_receivable_detail>(n => receivableIds.Contains(n.RECEIVABLE_ID));
                _repo.Delete<billing_invoice_status>(n => receivableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Receivable);
            }
            // The billing flag is cleared and committed even when the order had no bills.
            _order.IS_BILLING = "N";
            _unitofWork.Commit();
            #endregion
        }

        public List<string> SearchReceiptIdsByDetail(SearchParameters searchParameters)
        {
            // Distinct ids of the detail rows on the requested page. A receipt with several
            // matching lines appears once, and paging limits lines, not receipts.
            return _repo.GetByPage<receipt_detail>(searchParameters, "", true).Select(n => n.RECEIPT_ID).Distinct().ToList();
        }

        public List<v_receipt_detail_list> SearchVReceiptDetail(SearchParameters seachParameters, bool isNoTracking = false)
        {
            return _repo.GetByPage<v_receipt_detail_list>(seachParameters, "", isNoTracking).ToList();
        }

        public List<receipt_detail_history> GetHistoriesBySearch(SearchParameters seachParameters)
        {
            return _repo.GetByPage<receipt_detail_history>(seachParameters, "", false).ToList();
        }

        public List<SyncResult> ModifyReceiptDetailUdf(List<ReceiptDetailUdfQueryDTO> receiptDetailUdfList)
        {
            // Ids and line numbers are collected into separate arrays for one batched query.
            var receiptIds = receiptDetailUdfList.Select(r => r.RECEIPT_ID).ToArray();
            var receiptLineIds = receiptDetailUdfList.Select(d => d.LINE_ID).ToArray();
            var results = new List<SyncResult>();

            //获取指定的明细领货单UDF数据
            var receiptDetailUdfs = _repo.GetByQuery<receipt_detail_udf>(d => receiptIds.Contains(d.RECEIPT_ID) && receiptLineIds.Contains(d.LINE_ID));

            //更新明细领货单UDF数据
            foreach (var item in receiptDetailUdfList)
            {
                // Results come back one per input item in input order, marked failed until the
                // update succeeds.
                SyncResult result = new SyncResult
                {
                    DATA_ID = item.RECEIPT_ID,
                    DATA_LINE_ID = item.LINE_ID.ToString(),
                    IS_OK = "N"
                };

                //获取指定的明细领货单UDF数据
                var receiptDetailUdf = receiptDetailUdfs.FirstOrDefault(d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID);

                // An item without a stored UDF row is reported with an error message, and the
                // other items continue.
                if (receiptDetailUdf == null)
                {
                    result.ERROR_MSG = C.R("Inbound_000214");
                }
                else
                {
                    receiptDetailUdf = CommonMethod.MapProperties<ReceiptDetailUdfQueryDTO, receipt_detail_udf>(item, receiptDetailUdf);
                    receiptDetailUdf.UPDATED_BY = UserContext.GetLoginUser().UserID;
                    receiptDetailUdf.UPDATED_DATE = System.DateTime.Now;

                    _repo.Update<receipt_detail_udf>(receiptDetailUdf);
                    // Each found row is committed on its own, so earlier updates persist even if a
                    // later item throws.
                    _unitofWork.Commit();

                    result.IS_OK = "Y";
                }

                // The unit of work is reset after every item, found or not.
                _unitofWork.Reset();
                results.Add(result);
            }

            return results;
        }

         public SyncResult SaveReceiptLpn(ReceiptLpnEditDTO dto)
        {
            Init(dto.RECEIPT_ID);
            CheckExist();
            // Besides the named statuses, numeric statuses 15, 16, 21 and 22 also allow LPN edits.
            // Failures of these checks are thrown, not returned as a result.
            CheckOrderStatus(ReceiptStatus.New, ReceiptStatus.Arrival, ReceiptStatus.PartArrival, ReceiptStatus.PartPalletized, ReceiptStatus.Palletized, 15, 16, 21, 22);
            // LINE_ID is a comma-separated list with empty entries dropped: "1,,3" gives "1" and
            // "3".
            var lineids = dto.LINE_ID.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var lpnlist = _repo.GetByQuery<receipt_detail_lpn>(q => q.RECEIPT_ID == dto.RECEIPT_ID && lineids.Contains(q.LINE_ID)).ToList();
            // An explicit transaction wraps the commit so the transaction can be rolled back on
            // error. The error then returns with IS_OK "N" and the receipt id.
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in lpnlist)
                {
                    var oldline = item.LINE_ID;
                    // MapData copies the dto fields onto the LPN row, which would overwrite
                    // LINE_ID with the dto's comma list. Restoring the saved value keeps each row
                    // on its own line.
                    CommonMethod.MapData(dto, item, null, "", false, false, true, false);
                    item.LINE_ID = oldline;
                    _repo.Update(item);
                }
                _unitofWork.Commit();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                return new SyncResult { IS_OK = "N", DATA_ID = dto.RECEIPT_ID, ERROR_MSG = ex.Message };
            }
            finally
            {
                trans.Dispose();
            }
            // The success result carries no DATA_ID, unlike the failure result.
            return new SyncResult { IS_OK = "Y" };
        }
    }
}
