/*
 * Applies an externally sent change of expected quantities to an existing inbound receipt and its
 * lines. Exceute runs three stages in order: load the receipt and the lines named in the request,
 * validate both, then write the new quantities. Every check throws a BusinessException that names
 * the external receipt ID, so nothing is changed unless all checks pass. After the lines are
 * updated, the header's total expected quantity and its status are recomputed from all lines of
 * the receipt, not only the changed ones.
 */
using System.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.CFB;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using CommonStatus = SCM.WMS7.DTO.Enum.CommonStatus;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class UpdateReceiptProcess
    {
        /// <summary>
        /// Set by Init from the request; SetRelationData uses them to fill receipt and
        /// receiptDetails, so Init must run before Exceute.
        /// </summary>
        private string exId;
        private List<Detail> receiptDetailsDto;
        private CrudRepositoryBase repo;
        private receipt receipt;
        private List<receipt_detail> receiptDetails;
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitofWork;

        public UpdateReceiptProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWork = unitofWork;
        }

        public void Init(CFBReceiptDTO receiptDto)
        {
            exId = receiptDto.EXTERNAL_RECEIPT_ID;
            receiptDetailsDto = receiptDto.DETAILS;
        }

        /// <summary>
        /// Loading must come first because every check except CheckQty reads receipt or
        /// receiptDetails.
        /// </summary>
        public void Exceute()
        {
            SetRelationData();
            Validation();
            Process();
        }

        private void SetRelationData()
        {
            SetReceipt();
            SetReceiptDetails();
        }

        private void Validation()
        {
            CheckQty();
            // CheckReceiptExist must come before CheckReceiptStatus, which reads
            // receipt.RECEIPT_STATUS_SC and would fail on a null receipt.
            CheckReceiptExist();
            CheckReceiptStatus();
            CheckReceiptDetailsExist();
            CheckReceiptDetailStatus();
        }

        private void Process()
        {
            UpdateDetails();
            UpdateTotalQty();
            UpdateStatus();
        }

        private void UpdateDetails()
        {
            foreach (var detail in receiptDetails)
            {
                // If the request repeats a line ID, only the first matching entry's quantity is
                // applied.
                var dtoDetail = receiptDetailsDto.FirstOrDefault(a => a.EXTERNAL_LINE_ID == detail.EXTERNAL_LINE_ID);
                if (dtoDetail == null)
                    continue;

                detail.EXPECTED_QTY = dtoDetail.EXPECTED_QTY;
                // A quantity of 0 cancels the line, for example a line changed from 5 to 0 becomes
                // Cancelled and drops out of the header total and status.
                if (detail.EXPECTED_QTY == 0)
                    detail.RECEIPT_STATUS_SC = CommonStatus.Cancelled;
            }
        }


        /// <summary>
        /// The receipt's expected total over its lines that are not cancelled (the changed lines are
        /// the tracked ones, so the sum sees their new quantities).
        /// </summary>
        private void UpdateTotalQty()
        {
            var allDetails = repo.GetByQuery<receipt_detail>(a => a.RECEIPT_ID == receipt.RECEIPT_ID, true, false);
            // Null quantities count as 0; for example active lines of 3, null and 4 give a total
            // of 7.
            receipt.TOTAL_EXPECTED_QTY = allDetails.Where(a => a.RECEIPT_STATUS_SC != CommonStatus.Cancelled).Sum(a => a.EXPECTED_QTY ?? 0);
        }

        /// <summary>
        /// Header status from the lines: all lines cancelled cancels the receipt; when every line
        /// left is received, the receipt is received; otherwise the status stays.
        /// </summary>
        private void UpdateStatus()
        {
            var allDetails = repo.GetByQuery<receipt_detail>(a => a.RECEIPT_ID == receipt.RECEIPT_ID, true, false);
            var activeDetails = allDetails.Where(a => a.RECEIPT_STATUS_SC != CommonStatus.Cancelled).ToList();
            // No active lines means every line was cancelled, such as by zero quantities in this
            // request.
            if (!activeDetails.Any())
            {
                receipt.RECEIPT_STATUS_SC = CommonStatus.Cancelled;
            }
            else if (activeDetails.All(a => a.RECEIPT_STATUS_SC == ReceiptStatus.Received))
            {
                receipt.RECEIPT_STATUS_SC = ReceiptStatus.Received;
            }
        }

        /// <summary>
        ///     设置Receipt
        /// </summary>
        private void SetReceipt()
        {
            // A null result is allowed here and is rejected later by CheckReceiptExist.
            receipt = repo.Get<receipt>(a => a.EXTERNAL_RECEIPT_ID == exId, false);
        }

        private void SetReceiptDetails()
        {
            // Lines must match both the external receipt ID and a requested line ID, so request
            // lines with unknown IDs load nothing and are skipped by UpdateDetails.
            var exLineIds = receiptDetailsDto.Select(a => a.EXTERNAL_LINE_ID).Distinct().ToList();
            receiptDetails = repo.GetByQuery<receipt_detail>(a => a.EXTERNAL_RECEIPT_ID == exId && exLineIds.Contains(a.EXTERNAL_LINE_ID), true, false);
        }

        private void CheckQty()
        {
            // Zero passes this check on purpose, because UpdateDetails treats it as a cancel.
            if (receiptDetailsDto.Any(a => a.EXPECTED_QTY < 0))
                throw new BusinessException("外部订单号:" + exId + "预期量不能小于0");
        }

        private void CheckReceiptExist()
        {
            if (receipt == null)
                throw new BusinessException("外部订单号:" + exId + "入库单不存在");
        }

        private void CheckReceiptStatus()
        {
            // Only New or PartReceived receipts may be changed.
            if (!new List<int> {ReceiptStatus.New, ReceiptStatus.PartReceived}.Contains(receipt.RECEIPT_STATUS_SC))
                throw new BusinessException("外部订单号:" + exId + "入库单状态不是开放或部分收货");
        }

        private void CheckReceiptDetailsExist()
        {
            if (receiptDetails == null || !receiptDetails.Any())
                throw new BusinessException("外部订单号:" + exId + "入库单明细不存在");
        }

        private void CheckReceiptDetailStatus()
        {
            // Any requested line that is no longer New rejects the whole request, and the message
            // lists each such external line ID once.
            var details = receiptDetails.Where(a => (a.RECEIPT_STATUS_SC != ReceiptStatus.New)).ToList();
            if (details.Any())
                throw new BusinessException("外部订单号:" + exId + ",外部订单行号" + string.Join(",", details.Select(a => a.EXTERNAL_LINE_ID).Distinct().ToList()) + "入库单明细不是开放状态");
        }
    }
}
