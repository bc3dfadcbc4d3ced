/*
 * Records receipts against a receivable statement and cancels them. Exceute checks that the
 * statement is Approved or PartRecipient and that the charge is non-zero and no more than what is
 * still unreceipted. It then inserts a receipt, and UpdateOrder recomputes the received amount and
 * moves the status to PartRecipient or Recipient. Cancel deletes the chosen receipts, and
 * UpdateOrder recomputes the amounts and moves the status back as the remaining receipts require.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using DTO = SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
    /// <summary>
    /// 收款
    /// </summary>
    public class RecipientProcessor : ReceivableProcessor
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public RecipientProcessor(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override string Description => C.R("Billing_000022");

        protected override int Step => DTO.Enum.BillingRecStatementStatus.Recipient;

        /// <summary>
        /// Setting this lets UpdateOrder pick PartRecipient and lets a backward check accept a
        /// statement sitting at that partial status.
        /// </summary>
        protected override bool HasPartStep => true;

        /// <summary>
        /// 执行收款
        /// </summary>
        public void Exceute(BillingStatementReceiptEditDTO dto)
        {
            IsForward = true;
            CheckExist();
            // Allowing PartRecipient as a starting status lets several receipts be recorded one
            // after another.
            CheckOrderStatus(DTO.Enum.BillingRecStatementStatus.Approved, DTO.Enum.BillingRecStatementStatus.PartRecipient);
            CheckReceiveAmount(dto);
            // The check uses the unreceipted amount on the loaded _order. For example, with 90
            // outstanding a charge of 100 is rejected, while 90 is accepted and brings the
            // statement to Recipient.
            CheckOverReceiveAmount(dto);
            Action action = () =>
            {
                // The receipt takes its billing object and invoice number from the statement, not
                // from the DTO.
                var entity = WmsAutoMapper.Mapper.Map<BillingStatementReceiptEditDTO, billing_statement_receipt>(dto);
                entity.GUID = CommonMethod.GenerateGUID();
                entity.STATEMENT_ID = _order.STATEMENT_ID;
                entity.BILLING_OBJECT_ID = _order.BILLING_OBJECT_ID;
                entity.BILLING_OBJECT_NAME = _order.BILLING_OBJECT_NAME;
                entity.INVOICE_NO = _order.INVOICE_NO;
                CommonMethod.AutoFillModelData<billing_statement_receipt>(entity, _unity,true);
                _repo.Insert(entity);
            };

            Save(action, UpdateOrder);
        }

        private void CheckReceiveAmount(BillingStatementReceiptEditDTO dto)
        {
            // A null charge counts as zero and is rejected.
            if(dto.RECEIPT_CHARGE.GetValueOrDefault()==decimal.Zero)
            {
                throw new BusinessException(C.R("Processor_BillingStatement_000001"));
            }
        }

        /// <summary>
        /// 检查超收
        /// </summary>
        /// <param name="dto"></param>
        private void CheckOverReceiveAmount(BillingStatementReceiptEditDTO dto)
        {
            if (dto.RECEIPT_CHARGE.GetValueOrDefault() > _order.UNRECEIPTED_AMOUNT.GetValueOrDefault())
            {
                throw new BusinessException(C.R("Processor_BillingStatement_000002"));
            }
        }

        /// <summary>
        /// 取消一部分
        /// </summary>
        /// <param name="receiptGuids"></param>
        public void Cancel(List<string> receiptGuids)
        {
            IsForward = false;
            CheckExist();
            CheckOrderStatus(DTO.Enum.BillingRecStatementStatus.PartRecipient, DTO.Enum.BillingRecStatementStatus.Recipient);
            // Receipts are fetched before Save runs. GUIDs that do not belong to this statement
            // are dropped by the filter.
            var receipts = _repo.GetByQuery<billing_statement_receipt>(n => n.STATEMENT_ID == _order.STATEMENT_ID && receiptGuids.Contains(n.GUID), true, false);
            Action delect = () =>
            {
                foreach (var receipt in receipts)
                {
                    _repo.Delete(receipt);
                }
            };
            Save(delect, UpdateOrder);
        }

        /// <summary>
        /// 取消全部
        /// </summary>
        public void CancelAll()
        {
            var receipts = _repo.GetByQuery<billing_statement_receipt>(n => n.STATEMENT_ID == _order.STATEMENT_ID, true, false);
            // Collects every receipt of the statement and reuses Cancel, so the same checks apply.
            // Once all receipts are gone, the unreceipted amount equals the actual amount and the
            // status moves back before Recipient.
            Cancel(receipts.Select(n => n.GUID).ToList());
        }
    }
}
