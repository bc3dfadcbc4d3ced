/*
 * Validates that an inbound receipt may perform a given process step, and sets EDI sync flags on a
 * receipt and its rows. CheckReceiptStatus loads the receipt's process rows through a
 * CacheReceiptInfo resolved from the work context, unless the caller supplies its own list. It
 * then compares the SEQ_NO and PROCESS_STATUS of the requested step against earlier and later
 * steps, and throws BusinessException when the order is broken. The two serial helpers filter
 * receipt serial rows and check that a receiving quantity is covered. UpdateSyncStatus and
 * UpdateSyncOrderStatus write IS_EDI_SYNC_FLG through repositories taken from the same context,
 * and return any exception message as text instead of throwing.
 */
using Dapper;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.EFCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.TMS7.IService;
using SCM.Contract.TMS7.IService.DepartDispatch;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.LogCenter;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 入库订单(必填)
        /// 操作(必填)
        /// 1-预约2-到货3-收货4-上架5-关闭6-取消7-交回8-自动预约
        /// </summary>
        public void CheckReceiptStatus(IWmsWorkContext unity, string receiptid, int execstep
            , bool IsForward = false, List<receipt_process_list> receiptProcessList = null
            , List<int> execptProcess = null)    //执行环节快于当前环节时 去掉某些过程环节列表
        {
            // Set is called before ProcessList or Receipt is read from this object. Both later
            // reads, the process rows here and the SKU owner further down, come from it.
            var receipt = unity.Resolve<CacheReceiptInfo>();
            receipt.Set(receiptid);

            // A caller-supplied list replaces the cached rows, so the checks run against whatever
            // state the caller holds, even if it is not yet saved.
            List<receipt_process_list> processList = null;
            if (receiptProcessList == null)
            {
                processList = receipt.ProcessList;
            }
            else
            {
                processList = receiptProcessList;
            }

            // Forward mode never writes the begin-event log. Only the non-forward path reaches the
            // MessageTool call at the end.
            if (IsForward)  //过程环节 快于当前环节
            {
                // The requested step must exist in the receipt's process rows, and in forward mode
                // it must already have left New. Otherwise a BusinessException is thrown before
                // any ordering check runs.
                var nowstatusModel = processList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                if (nowstatusModel.PROCESS_STATUS == ProcessStatus.New)
                {
                    throw new BusinessException(string.Format(C.R("Inbound_000145")
                        , C.R(nowstatusModel.EXECUTE_RPSTEP_DESCR)
                        , nowstatusModel == null ? "" : C.R(nowstatusModel.EXECUTE_RPSTEP_DESCR)));
                }

                // Step code 30 has only one forward rule: it is rejected once the row with step
                // code 40 is Complete. The later-step scan in the else branch is not applied to
                // it.
                if (execstep == 30)
                {
                    var putawayreceipt = processList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == 40);
                    if (putawayreceipt != null && putawayreceipt.PROCESS_STATUS == ProcessStatus.Complete)
                    {
                        throw new BusinessException(C.R("Inbound_000146"));
                    }
                }
                else
                {
                    // Later steps listed here are ignored when they have started. For example,
                    // receiving may go ahead even if Qc or PtQC already moved past New.
                    Dictionary<int, List<int>> stepPair = new Dictionary<int, List<int>>() {
                        { ReceiptStep.Receiving, new List<int>(){ ReceiptStep.Qc, ReceiptStep.PtQC} }
                        ,{ ReceiptStep.Putaway, new List<int>(){ ReceiptStep.PtQC} }
                    };
                    // "Started" means any status ordered above ProcessStatus.New. Only rows with a
                    // larger SEQ_NO than the requested step count.
                    var stepProcessList = processList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO
                                                    && w.PROCESS_STATUS > ProcessStatus.New);

                    if (stepPair.ContainsKey(execstep))
                    {
                        var ignoreSteps = stepPair[execstep];
                        stepProcessList = stepProcessList.Where(n => !ignoreSteps.Contains(n.EXECUTE_RPSTEP_SC));
                    }

                    // Two exact single-row cases are let through. Receiving passes when the only
                    // started later step is Putaway, and Putaway passes when the only one is
                    // Closed. For example, if Receiving is seq 3, Qc seq 4 is Complete and Putaway
                    // seq 5 is in progress, Qc is dropped by stepPair and the single Putaway row
                    // returns early. Two or more started rows always throw.
                    if (stepProcessList.Count() > 0)
                    {
                        var errorStep = stepProcessList.FirstOrDefault();

                        //wip收货单 如果上架完成的情况下 可以回退
                        if (execstep == ReceiptStep.Receiving && stepProcessList.Count() == 1
                            && errorStep.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway)
                        {
                            return;
                        }

                        if (execstep == ReceiptStep.Putaway && stepProcessList.Count() == 1
                            && errorStep.EXECUTE_RPSTEP_SC == CommonStatus.Closed)
                        {
                            return;
                        }

                        // The error names the first offending row in list order, which is not
                        // necessarily the one with the lowest SEQ_NO.
                        throw new BusinessException(string.Format(C.R("Common_000026")
                            , C.R(errorStep.EXECUTE_RPSTEP_DESCR)
                            , nowstatusModel == null ? "" : C.R(nowstatusModel.EXECUTE_RPSTEP_DESCR)));
                    }
                }

            }
            else
            {
                //完成流转收货完成日志时不检查流程节点，直接记录日志
                if (execstep != 45)
                {
                    // Step code 45 skips every check below and goes straight to the log. Any other
                    // code must be present in the process rows or a BusinessException is thrown.
                    var nowstatusModel = processList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == execstep);
                    if (nowstatusModel == null)
                    {
                        throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                    }

                    receipt_process_list exceptModel = null;
                    //执行环节慢于当前环节时 去掉某些过程环节列表
                    if (execptProcess != null && execptProcess.Count > 0)
                    {
                        // Codes in execptProcess are excluded from both the earlier-step check and
                        // the later-step check. Any earlier step still New blocks the requested
                        // step.
                        exceptModel = processList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO
                            && w.PROCESS_STATUS == ProcessStatus.New
                            && !execptProcess.Contains(w.EXECUTE_RPSTEP_SC)).FirstOrDefault();
                    }
                    else
                    {
                        exceptModel = processList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO
                            && w.PROCESS_STATUS == ProcessStatus.New).FirstOrDefault();
                    }

                    if (exceptModel != null)
                    {
                        throw new BusinessException(string.Format(C.R("Common_000030"), C.R(exceptModel.EXECUTE_RPSTEP_DESCR)
                            , nowstatusModel == null ? "" : C.R(nowstatusModel.EXECUTE_RPSTEP_DESCR)));
                    }

                    Dictionary<int, List<int>> stepPair = new Dictionary<int, List<int>>() {
                        { ReceiptStep.Receiving, new List<int>(){ ReceiptStep.Qc, ReceiptStep.PtQC} }
                        ,{ ReceiptStep.Putaway, new List<int>(){ ReceiptStep.PtQC} }
                    };

                    // Backward direction: later steps block only when Complete, not merely
                    // started. This is stricter than the forward check, which counts any status
                    // above New.
                    IEnumerable<receipt_process_list> laterSteps = null;
                    if (execptProcess != null && execptProcess.Count > 0)
                    {
                        laterSteps = processList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO
                            && w.PROCESS_STATUS == ProcessStatus.Complete && !execptProcess.Contains(w.EXECUTE_RPSTEP_SC));
                    }
                    else
                    {
                        laterSteps = processList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO
                            && w.PROCESS_STATUS == ProcessStatus.Complete);
                    }

                    if (stepPair.ContainsKey(execstep))
                    {
                        var ignoreSteps = stepPair[execstep];
                        laterSteps = laterSteps.Where(n => !ignoreSteps.Contains(n.EXECUTE_RPSTEP_SC));
                    }
                    // Each early return below ends the method before the begin-event log is
                    // written. The log is written only when no later Complete step remains, or for
                    // step code 45.
                    exceptModel = laterSteps.FirstOrDefault();

                    if (exceptModel != null)
                    {
                        //如果正常情况未完成上架，转结果标签的情况下 应该允许直接关闭，不应该检查此情况
                        if (exceptModel.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)
                        {
                            // Exemption for a completed Receiving row. It applies when setting
                            // SYS-10030 for the receipt's SKU owner exists with VALUE "Y". A
                            // missing setting or any other value falls through to the remaining
                            // cases.
                            var skuSetting = CacheMethod.GetSetting("SYS-10030", receipt.Receipt.SKU_OWNER_ID, unity);
                            if (skuSetting != null && skuSetting.VALUE == "Y")
                            {
                                return;
                            }
                        }

                        //上架结果标签 直接关单不判断
                        if (execstep == ReceiptStep.Putaway
                            && exceptModel.EXECUTE_RPSTEP_SC == CommonStatus.Closed)
                        {
                            //关闭操作 如果是正常流程 会向上一环节自动关单
                            return;
                        }

                        //收货 关单 后续过程完成的情况下 这里允许直接关闭
                        if (execstep == ReceiptStep.Qc
                            && exceptModel.EXECUTE_RPSTEP_SC == CommonStatus.Closed)
                        {
                            //关闭操作 如果是正常流程 会向上一环节自动关单
                            return;
                        }

                        // CheckHasProcess is given the full process list and the current row. Its
                        // true result only exempts the Receiving step; for any other step it has
                        // no effect here.
                        var wipPutaway = CheckHasProcess(processList, receiptid, unity, nowstatusModel);
                        //WIP单独生成上架单据，关单时不能判断wmstask部分，这里判断是否是wip单据且收货关单
                        if (wipPutaway && execstep == ReceiptStep.Receiving)
                        {
                            return;
                        }

                        // No exemption matched, so the first later Complete row is reported
                        // together with the requested step.
                        throw new BusinessException(string.Format(C.R("Common_000027"), C.R(exceptModel.EXECUTE_RPSTEP_DESCR)
                            , nowstatusModel == null ? "" : C.R(nowstatusModel.EXECUTE_RPSTEP_DESCR)));
                    }
                }

                //收货日志
                MessageTool.SaveBeginEventLog("WMS"
                    , "收货"
                    , JsonConvert.JsonSerializer(new { 仓库GID = CommonMethod.GetWhGid(unity), receiptid = receiptid }, false)
                    , UserContext.GetLoginUser(), UserContext.GetUserSessionID(), null, null, null, null, null, true);
            }
        }

        /// <summary>
        /// 检查序列号和入库数量
        /// </summary>
        private void CheckReceivingSerial(string receiptId, string skuId,
            List<receipt_serial_detail> serialDetails, decimal? receivingQty)
        {
            // Serial numbers are de-duplicated before counting. With serials A, A, B the count is
            // 2, so a receiving quantity of 3 throws. If receivingQty is null the comparison is
            // false and nothing is thrown.
            var serialcount = (decimal)serialDetails.Select(n => n.SERIAL_NO).Distinct().Count();
            if (serialcount < receivingQty)
            {
                throw new BusinessException(string.Format(C.R("InboundReceivingFunction_Check33"), receiptId, skuId));
            }
        }

        /// <summary>
        /// 获取对应lineid的序列号详情
        /// </summary>
        private List<receipt_serial_detail> GetReceiptSerialDetails(List<decimal> lineIds, ReceiptRelatedData relatedData)
        {
            return relatedData.GetRSDs()
                .Where(n => lineIds.Contains(n.RECEIPT_LINE_ID.GetValueOrDefault()) && n.SERIAL_STATUS == ReceiptSerialStatus.New)
                .ToList();
        }

        /// <summary>
        /// An empty string means success. A failure such as a non-numeric line id or a null lineids
        /// string is caught, and its message is returned. Updates issued before the failure have
        /// already been passed to the repositories.
        /// </summary>
        public string UpdateSyncStatus(IWmsWorkContext unity, string type, string receiptid, string lineids, bool isMain = true, bool isUpdateMain = false)
        {
            var msg = string.Empty;
            var receiptRepos = unity.Resolve<CrudRepository<receipt>>();
            try
            {
                // With isMain the receipt header alone is flagged, and type and lineids are
                // ignored. A receipt id that is not found is silently skipped.
                if (isMain)
                {
                    var orderModel = receiptRepos.GetByID(receiptid);
                    if (orderModel != null)
                    {
                        orderModel.IS_EDI_SYNC_FLG = "Y";
                        receiptRepos.Update(orderModel);
                    }
                }
                else
                {
                    var statusList = new List<string>();
                    switch (type)
                    {
                        case "IN":
                            //更新对应行状态
                            var reprosDetail = unity.Resolve<CrudRepository<receipt_detail>>();
                            // For "IN", lineids holds decimal LINE_IDs separated by commas, with
                            // empty entries dropped. For "PUTAWAY_TASK" and "RECEIVING" they are
                            // GUID strings. Ids with no matching row are skipped.
                            List<decimal> linelistStr = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                            //执行行状态修改
                            var orderList = reprosDetail.GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
                            foreach (var item in linelistStr)
                            {
                                var detailModel = orderList.FirstOrDefault(f => f.LINE_ID == item);
                                if (detailModel != null)
                                {
                                    detailModel.IS_EDI_SYNC_FLG = "Y";
                                    reprosDetail.Update(detailModel);
                                }
                            }

                            // The distinct flags are taken from every row of the receipt, not only
                            // the listed ones. The rows were changed in memory above, so a single
                            // distinct value "Y" means all rows are now flagged. A receipt with no
                            // rows yields an empty list and leaves the header unflagged.
                            statusList = orderList.Select(s => s.IS_EDI_SYNC_FLG)
                                .Distinct().ToList();
                            if (isUpdateMain && statusList.Count() == 1 && statusList.FirstOrDefault().Equals("Y"))
                            {
                                var orderModel = receiptRepos.GetByID(receiptid);
                                if (orderModel != null)
                                {
                                    orderModel.IS_EDI_SYNC_FLG = "Y";
                                    receiptRepos.Update(orderModel);
                                }
                            }

                            break;
                        case "PUTAWAY_TASK":
                            //更新对应行状态
                            var repsPutaway = unity.Resolve<CrudRepository<putaway_task_detail>>();
                            var reprosQc = unity.Resolve<CrudRepository<qc>>();
                            List<string> linelistStrPut = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            //执行行状态修改
                            var putawaylist = repsPutaway.GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
                            foreach (var item in linelistStrPut)
                            {
                                var detailModel = putawaylist.FirstOrDefault(f => f.GUID == item);
                                if (detailModel != null)
                                {
                                    detailModel.IS_EDI_SYNC_FLG = "Y";
                                    repsPutaway.Update(detailModel);
                                }
                            }

                            statusList = putawaylist.Select(s => s.IS_EDI_SYNC_FLG)
                                .Distinct().ToList();
                            if (isUpdateMain && statusList.Count() == 1 && statusList.FirstOrDefault().Equals("Y"))
                            {
                                var orderModel = receiptRepos.GetByID(receiptid);
                                if (orderModel == null)
                                {
                                    break;
                                }
                                //是否允许推送收货
                                var qcModel = reprosQc.GetByQuery(q => q.RECEIPT_ID == orderModel.RECEIPT_ID).FirstOrDefault();
                                // After all putaway rows are flagged, the header is still held
                                // back while a qc row for the receipt exists and is not
                                // QcStatus.Complete. A receipt with no qc row passes.
                                if (qcModel != null && qcModel.QC_STATUS_SC != QcStatus.Complete)
                                {
                                    break;
                                }

                                orderModel.IS_EDI_SYNC_FLG = "Y";
                                receiptRepos.Update(orderModel);
                            }
                            break;
                        case "RECEIVING":
                            //更新对应行状态
                            var repsReceivingDetail = unity.Resolve<CrudRepository<receipt_detail_history>>();
                            List<string> linelistStrRec = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            //执行行状态修改
                            var receivinglist = repsReceivingDetail.GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
                            foreach (var item in linelistStrRec)
                            {
                                var detailModel = receivinglist.FirstOrDefault(f => f.GUID == item);
                                if (detailModel != null)
                                {
                                    detailModel.IS_EDI_SYNC_FLG = "Y";
                                    repsReceivingDetail.Update(detailModel);
                                }
                            }

                            statusList = receivinglist.Select(s => s.IS_EDI_SYNC_FLG)
                                .Distinct().ToList();
                            if (isUpdateMain && statusList.Count() == 1 && statusList.FirstOrDefault().Equals("Y"))
                            {
                                // Receiving history rows set the header flag only when the
                                // received total has reached the expected total. For example, 100
                                // received of 100 expected sets it, while 80 of 100 leaves it
                                // unset.
                                var orderModel = receiptRepos.GetByID(receiptid);
                                if (orderModel != null)
                                {
                                    //判断是否可以推送
                                    if (orderModel.TOTAL_RECEIVED_QTY >= orderModel.TOTAL_EXPECTED_QTY)
                                    {
                                        orderModel.IS_EDI_SYNC_FLG = "Y";
                                        receiptRepos.Update(orderModel);
                                    }
                                }
                            }
                            break;
                        // An unknown or null type changes nothing and returns an empty string.
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                msg += ex.Message;
            }
            return msg;
        }

        /// <summary>
        /// The status form of UpdateSyncStatus: the receipt (isMain) or its lines of lineids (type "IN") get the sync flag
        /// IS_EDI_SYNC_FLG = status, and with isUpdateMain the receipt too once all its lines carry it. Errors come back as
        /// the returned text; the caller commits.
        /// </summary>
        public string UpdateSyncOrderStatus(IWmsWorkContext unity, string type, string receiptid, string lineids, string status, bool isMain = true, bool isUpdateMain = false)
        {
            try
            {
                var receiptRepos = unity.Resolve<CrudRepository<receipt>>();
                // The header is read first and may be null. In that case only line rows can
                // change.
                var order = receiptRepos.GetByID(receiptid);
                if (!isMain && type == "IN")
                {
                    var detailRepos = unity.Resolve<CrudRepository<receipt_detail>>();
                    // A null lineids counts as an empty list. A non-numeric entry throws a
                    // FormatException, which is returned as the message.
                    var lineIds = (lineids ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(decimal.Parse).ToList();
                    var details = detailRepos.GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
                    foreach (var detail in details.Where(d => lineIds.Contains(d.LINE_ID)))
                    {
                        detail.IS_EDI_SYNC_FLG = status;
                        detailRepos.Update(detail);
                    }
                    if (!isUpdateMain || details.Count == 0 || details.Any(d => d.IS_EDI_SYNC_FLG != status))
                    {
                        return string.Empty;
                    }
                }
                // With isMain false and a type other than "IN", nothing is written and an empty
                // string is returned.
                if ((isMain || type == "IN") && order != null)
                {
                    order.IS_EDI_SYNC_FLG = status;
                    receiptRepos.Update(order);
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Unlike UpdateSyncStatus, a failure returns only that exception's message.
                return ex.Message;
            }
        }
    }
}
