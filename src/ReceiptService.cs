/*
 * Reopens closed receipt detail lines and brings the receipt header, its step rows and its
 * operation flow back into line with the reopened lines. UndoCloseDetail checks the receipt,
 * recomputes the status of each requested closed line, and derives the header status from the
 * lines that are not closed. It then hands the receipt and those lines to UpdateReceiptProcess,
 * records an operation and commits through _unitofWork. UpdateReceiptProcess relies on the header
 * status having been updated first, because it decides each step's state from that status.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Service;
using SCM.WMS7.DTO.DTOmodel.Request;
using SCM.WMS7.DTO.DTOmodel.Response;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.VM;
using SCM.WMS7.DTO.VM.receipt;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Repository.DapperEx;
using SCM.WMS7.Repository.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// Sets each receipt_process_list step row to New, Processing or Complete from the header
        /// status and the given detail statuses, then recomputes the flow string on the
        /// receipt_process row; callers pass only the details that are not closed.
        /// </summary>
        private void UpdateReceiptProcess(receipt receipt, List<receipt_detail> details)
        {
            var receiptProcceModel = _repo.Get<receipt_process>(q => q.RECEIPT_ID == receipt.RECEIPT_ID);
            var receiptPrograms = _repo.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == receipt.RECEIPT_ID);
            if (receipt.RECEIPT_STATUS_SC == CommonStatus.New)
            {
                // For a New receipt, every step row outside the excluded set is reset, whatever
                // its earlier state.
                receiptPrograms.Where(w => !new int[] { ReceiptStep.New, ReceiptStep.Putaway, CommonStatus.Cancelled, CommonStatus.Closed}.Contains(w.EXECUTE_RPSTEP_SC)).ToList().ForEach(f =>
                {
                    f.PROCESS_STATUS = ProcessStatus.New;
                    f.EXECUTE_B_DATE = null;
                    f.EXECUTE_E_DATE = null;
                    _repo.Update(f);
                });
            }
            else
            {
                // The New and Putaway steps and rows coded Cancelled or Closed are skipped; the
                // rest are handled in SEQ_NO order.
                foreach (var i in receiptPrograms.Where(w => !new int[] { ReceiptStep.New, ReceiptStep.Putaway, CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.EXECUTE_RPSTEP_SC)).OrderBy(o => o.SEQ_NO).ToList())
                {
                    var bl = false;
                    var blNew = false;
                    var lstStatus = details.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();
                    // Only Arrival, Palletized and Receiving have rules; any other step keeps both
                    // flags false and is marked Complete below.
                    if (i.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival)
                    {
                        // If the header has not reached PartArrival, the step is reset; otherwise
                        // it stays Processing only while the details hold more than one status and
                        // one of them is still below Arrival, e.g. details {Arrival, New}.
                        if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartArrival)
                        {
                            blNew = true;
                        }
                        else if (lstStatus.Count > 1)
                        {
                            if(lstStatus.Any(a => a < ReceiptStatus.Arrival))
                            {
                                bl = true;
                            }
                        }
                    }
                    else if (i.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized)
                    {
                        // Same rule as Arrival, using the PartPalletized and Palletized
                        // thresholds.
                        if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartPalletized)
                        {
                            blNew = true;
                        }
                        else if (lstStatus.Count > 1)
                        {
                            if (lstStatus.Any(a => a < ReceiptStatus.Palletized))
                            {
                                bl = true;
                            }
                        }
                    }
                    else if (i.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)
                    {
                        // Same rule as Arrival, using the PartReceived and Received thresholds.
                        if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartReceived)
                        {
                            blNew = true;
                        }
                        else if (lstStatus.Count > 1)
                        {
                            if (lstStatus.Any(a => a < ReceiptStatus.Received))
                            {
                                bl = true;
                            }
                        }
                    }
                    if (blNew)
                    {
                        i.PROCESS_STATUS = ProcessStatus.New;
                        i.EXECUTE_B_DATE = null;
                        i.EXECUTE_E_DATE = null;
                    }
                    else
                    {
                        i.PROCESS_STATUS = bl ? ProcessStatus.Processing : ProcessStatus.Complete;
                        // An existing begin date is kept; a null or DateTime.MinValue one becomes
                        // the current time.
                        i.EXECUTE_B_DATE = i.EXECUTE_B_DATE == null || i.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : i.EXECUTE_B_DATE;
                        // A Processing step has its end date cleared, and a Complete step keeps or
                        // receives an end date in the same way as the begin date.
                        i.EXECUTE_E_DATE = !bl ? (i.EXECUTE_E_DATE == null || i.EXECUTE_E_DATE == DateTime.MinValue ? DateTime.Now : i.EXECUTE_E_DATE) : null;
                    }
                    _repo.Update(i);
                }
            }

            // The flow is rebuilt from the step list loaded above, with "IN" and true passed as
            // fixed arguments.
            receiptProcceModel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receipt.RECEIPT_ID, receiptProcceModel.RECEIPT_OPERATION_FLOW, receiptPrograms, "IN", true);
            _repo.Update(receiptProcceModel);
        }

        /// <summary>
        /// Reopens the comma-separated lines in lineids and returns one error entry per line that
        /// cannot be reopened, plus a single "Y" entry only when no line failed.
        /// </summary>
        public List<SyncResult> UndoCloseDetail(string receiptid, string lineids)
        {
            var result = new List<SyncResult>();
            // Empty entries such as "1,,2" are dropped, while a non-numeric entry makes
            // decimal.Parse throw before anything is loaded.
            List<decimal> listKey = lineids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            //验证收货单状态
            var receiptModel = _repo.Get<receipt>(q => q.RECEIPT_ID == receiptid);
            if (receiptModel != null)
            {
                // A closed or cancelled receipt is rejected as a whole, so none of its lines can
                // be reopened.
                if (receiptModel.RECEIPT_STATUS_SC == CommonStatus.Closed || receiptModel.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                {
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = C.R("Inbound_000168")
                    });
                    return result;
                }
            }
            else
            {
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("RECEIPT_NOT_EXIST_OR_DELETED")
                });
                return result;
            }
			// receiptModel is known to exist here.
			var receiptProcessModel = _repo.Get<receipt_process>(q => q.RECEIPT_ID == receiptModel.RECEIPT_ID);
			// All details of the receipt are loaded, not only the requested lines, because the
			// header status is derived from every line.
			var receiptDate = _repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptid);
            // With no detail rows, the header is simply set back to New and the result list is
            // returned empty.
            if (receiptDate == null || !receiptDate.Any())
            {
                receiptModel.RECEIPT_STATUS_SC = CommonStatus.New;
                receiptModel.AutoFillModelData(_unity, true);
                _repo.Update(receiptModel);
            }
            else
            {
                // Requested ids that match no detail of this receipt are ignored without an error.
                foreach (var detail in receiptDate.Where(w => listKey.Contains(w.LINE_ID)))
                {
                    if (detail.RECEIPT_STATUS_SC != CommonStatus.Closed)
                    {
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("Inbound_000169"), detail.LINE_ID)
                        });
                        continue;
                    }

                    // The reopened line gets the status computed from its own progress and the
                    // receipt_process row, not a fixed value.
                    detail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(detail.RECEIPT_ID, detail.LINE_ID, _unity, detail, receiptProcessModel);
                    detail.AutoFillModelData(_unity, true);
                    _repo.Update(detail);
                }

                // The reopened lines count here, since their status was changed in memory above,
                // while lines still closed are left out.
                var allDetail = receiptDate.Where(d=> CommonStatus.Closed != d.RECEIPT_STATUS_SC)?.ToList();
                var distinctstatus = allDetail.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();

                // With one distinct status, the header takes it directly; with several, the most
                // advanced stage present wins as its partial status, e.g. {Received, New} gives
                // PartReceived and {Palletized, Arrival} gives PartPalletized.
                if(distinctstatus.Count == 1)
                {
                    receiptModel.RECEIPT_STATUS_SC = distinctstatus.First();
                }
                else if(distinctstatus.Any(a=> a == ReceiptStatus.Received || a == ReceiptStatus.PartReceived))
                {
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
                }
                else if (distinctstatus.Any(a => a == ReceiptStatus.Palletized || a == ReceiptStatus.PartPalletized))
                {
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                }
                else if (distinctstatus.Any(a => a == ReceiptStatus.Arrival || a == ReceiptStatus.PartArrival))
                {
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
                }
                else
                {
                    // This branch is also reached when no line remains open, since the distinct
                    // list is then empty.
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                }
                receiptModel.AutoFillModelData(_unity, true);
                _repo.Update(receiptModel);

                // Runs after the header update because the step rules compare against the new
                // header status.
                UpdateReceiptProcess(receiptModel, allDetail);
                _incommonmethod.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", string.Empty, "Inbound_001183", _unity, _unitofWork);
                _unitofWork.Commit();
                _incommonmethod.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", string.Empty, "Inbound_001183", _unity, _unitofWork);

                // Lines that failed keep their "N" entries, but the lines that were reopened are
                // already committed, so a caller has to read each entry.
                var error = result.FirstOrDefault(f => f.IS_OK == "N");
                if (error == null)
                {
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }
            }
            return result;
        }
    }
}
