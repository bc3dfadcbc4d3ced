/*
 * Re-saves existing inbound receipts from incoming edit data, then recomputes each receipt's
 * status and the progress of its process steps. BatchSaveOldReceipts reads the detail, lot and UDF
 * rows for every receipt in three bulk queries. It matches each receipt to its incoming DTO by
 * external receipt id and hands the per-receipt slices to SaveReceiptDetails. It then recalculates
 * the header quantity and status and saves the receipt. For receipts that stay open it calls
 * UpdateReceiptProcess, which resets or advances the process steps and refreshes the operation
 * flow on receipt_process.
 */
using Quantum.Applications.Common;
using Quantum.Framework;
using Quantum.FrameWork.Service;
using Quantum.FrameWorkCore.BaseClass.EntityDataModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DAO.Inbound;
using SCM.WMS7.DAO.Common;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.ImportExport;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.MIVETRO;
using SCM.WMS7.DTO.CustomsDeclaration.MIVETRO.Request;
using SCM.WMS7.DTO.CustomsDeclaration.MIVETRO.Result;
using Quantum.Framework.WebApp;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Inbound;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, SCM.WMS7.Service.IService.IMLILYService
    {
        private void BatchSaveOldReceipts(List<receipt> rDatas, List<ReceiptEditDTO> datas)
        {
            // The ids are collected once so each of the three detail tables is read with a single
            // query rather than once per receipt.
            var receiptIds = rDatas.Select(s => s.RECEIPT_ID).ToList();

            List<receipt_detail> tempDetailList = _repo.GetByQuery<receipt_detail>((receipt_detail r) => receiptIds.Contains(r.RECEIPT_ID));
            List<receipt_detail_lot> tempDetailLotList = _repo.GetByQuery<receipt_detail_lot>((receipt_detail_lot r) => receiptIds.Contains(r.RECEIPT_ID));
            List<receipt_detail_udf> tempDetailUdfList = _repo.GetByQuery<receipt_detail_udf>((receipt_detail_udf r) => receiptIds.Contains(r.RECEIPT_ID));

            foreach (var item in rDatas)
            {
                // First throws when no incoming DTO shares the external receipt id, so every
                // receipt in rDatas needs a match in datas; with several matches the first is
                // used.
                var model = datas.First(f => f.EXTERNAL_RECEIPT_ID == item.EXTERNAL_RECEIPT_ID);

                // A closed receipt whose incoming lines are all closed is skipped; since All is
                // true on an empty list, a closed receipt with no incoming lines is skipped too.
                if (item.RECEIPT_STATUS_SC == CommonStatus.Closed)
                {
                    if (model.ReceiptDetailList.All(a => a.RECEIPT_STATUS_SC == CommonStatus.Closed.ToString()))
                    {
                        continue;
                    }
                }

                // Reopens a closed receipt when the incoming header is not closed and has at least
                // one non-closed line, so the status check below lets it through.
                if (item.RECEIPT_STATUS_SC == CommonStatus.Closed && model.RECEIPT_STATUS_SC != CommonStatus.Closed.ToString() && model.ReceiptDetailList.Any())
                {
                    if (!model.ReceiptDetailList.All(a => a.RECEIPT_STATUS_SC == CommonStatus.Closed.ToString()))
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.New;
                    }
                }

                // Only New, PartPalletized, Palletized and PartReceived receipts may be edited;
                // any other status raises a BusinessException with the external id and the
                // status's display name.
                if (!new int[] { ReceiptStatus.New, ReceiptStatus.PartPalletized, ReceiptStatus.Palletized, ReceiptStatus.PartReceived }.Contains(item.RECEIPT_STATUS_SC))
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000177"), item.EXTERNAL_RECEIPT_ID, _receiptStatusCode.GetDetailName(item.RECEIPT_STATUS_SC.ToString())));
                }

                // Per-receipt slices of the bulk-loaded rows.
                var tempDetails = tempDetailList.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                var tempLotDetails = tempDetailLotList.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                var tempUdfDetails = tempDetailUdfList.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();

                // The quantity and status below are computed from tempDetails after this call
                // returns.
                SaveReceiptDetails(model.ReceiptDetailList, tempDetails, tempLotDetails, tempUdfDetails);

                // For example, lines expecting 10 and 5 give a header total of 15.
                item.TOTAL_EXPECTED_QTY = tempDetails.Sum(s => s.EXPECTED_QTY);

                // All is true for an empty list, so a receipt left with no detail rows is also
                // marked Closed.
                if (tempDetails.All(a => a.RECEIPT_STATUS_SC == CommonStatus.Closed))
                {
                    item.RECEIPT_STATUS_SC = CommonStatus.Closed;
                }
                else
                {
                    item.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptStatus(item.RECEIPT_ID, _unity, tempDetails);
                }

                _repo.Update<receipt>(item);

                // Process steps are only recalculated for receipts that remain open.
                if (item.RECEIPT_STATUS_SC != CommonStatus.Closed)
                {
                    UpdateReceiptProcess(item, tempDetails);
                }
            }
        }

        /// <summary>
        /// Brings a receipt's process step rows in line with its header and line statuses, then
        /// recalculates the operation flow on its receipt_process row.
        /// </summary>
        void UpdateReceiptProcess(receipt receipt, List<receipt_detail> details)
        {
            receipt_process model = this._repo.Get<receipt_process>(q => q.RECEIPT_ID == receipt.RECEIPT_ID, false);

            List<receipt_process_list> lines = this._repo.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == receipt.RECEIPT_ID);

            // For a New header, every step except New, Putaway and the cancelled and closed codes
            // is reset to New with both execution dates cleared.
            if (receipt.RECEIPT_STATUS_SC == CommonStatus.New)
            {
                lines.Where(w => !new int[] { ReceiptStep.New, ReceiptStep.Putaway, CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.EXECUTE_RPSTEP_SC)).ToList().ForEach(f =>
                {
                    f.PROCESS_STATUS = ProcessStatus.New;
                    f.EXECUTE_B_DATE = null;
                    f.EXECUTE_E_DATE = null;
                    this._repo.Update<receipt_process_list>(f);
                });
            }
            else
            {
                // Steps are walked in SEQ_NO order with the same exclusion filter as the New
                // branch.
                foreach (var childitem in lines.Where(w => !new int[] { ReceiptStep.New, ReceiptStep.Putaway, CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.EXECUTE_RPSTEP_SC)).OrderBy(o => o.SEQ_NO).ToList())
                {
                    bool chkProgress = false;
                    bool chkNew = false;

                    // The distinct line statuses decide whether a started step is still in
                    // progress.
                    List<int> receiptStatusScList = details.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();

                    // Arrival: a header below PartArrival means the step has not started;
                    // otherwise it is in progress while any line is still below Arrival.
                    if (childitem.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival)
                    {
                        if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartArrival)
                        {
                            chkNew = true;
                        }
                        else if (receiptStatusScList.Count > 0)
                        {
                            if (receiptStatusScList.Any(a => a < ReceiptStatus.Arrival))
                            {
                                chkProgress = true;
                            }
                        }
                    }
                    else if (childitem.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized)
                    {
                        if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartPalletized)
                        {
                            chkNew = true;
                        }
                        else if (receiptStatusScList.Count > 0)
                        {
                            if (receiptStatusScList.Any(a => a < ReceiptStatus.Palletized))
                            {
                                chkProgress = true;
                            }
                        }
                    }
                    else if (childitem.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)
                    {
                        if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartReceived)
                        {
                            chkNew = true;
                        }
                        else if (receiptStatusScList.Count > 0)
                        {
                            if (receiptStatusScList.Any(a => a < ReceiptStatus.Received))
                            {
                                chkProgress = true;
                            }
                        }
                    }

                    // A step that has not started loses its dates so it reads as untouched.
                    if (chkNew)
                    {
                        childitem.PROCESS_STATUS = ProcessStatus.New;
                        childitem.EXECUTE_B_DATE = null;
                        childitem.EXECUTE_E_DATE = null;
                    }
                    else
                    {
                        // An existing start date is kept and only a missing or MinValue one
                        // becomes now; the end date is filled the same way once complete and
                        // cleared while in progress.
                        childitem.PROCESS_STATUS = chkProgress ? ProcessStatus.Processing : ProcessStatus.Complete;
                        childitem.EXECUTE_B_DATE = childitem.EXECUTE_B_DATE == null || childitem.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : childitem.EXECUTE_B_DATE;
                        childitem.EXECUTE_E_DATE = !chkProgress ? (childitem.EXECUTE_E_DATE == null || childitem.EXECUTE_E_DATE == DateTime.MinValue ? DateTime.Now : childitem.EXECUTE_E_DATE) : null;
                    }
                    this._repo.Update<receipt_process_list>(childitem);
                }
            }

            // The flow is computed from the same lines list, so it sees the statuses just assigned
            // in either branch.
            model.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receipt.RECEIPT_ID, model.RECEIPT_OPERATION_FLOW, lines, "IN", true);
            this._repo.Update<receipt_process>(model);
        }
    }
}
