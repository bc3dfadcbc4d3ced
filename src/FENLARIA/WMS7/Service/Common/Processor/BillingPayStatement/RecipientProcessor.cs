/*
 * Records and removes payments against an approved payment statement. Exceute accepts a payment
 * only while the statement is Approved or PartPayment, and only for an amount above zero and at
 * most the unpaid balance. It inserts the payment as a billing_statement_payment row, copying the
 * statement's id, billing object and invoice number. UpdateOrder then recomputes the paid and
 * unpaid amounts and picks Payment or PartPayment. Cancel and CancelAll delete payment rows and
 * move the status back through the same UpdateOrder logic.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using FENLARIA.CDP.WMS7;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service;
using System;
using System.Collections.Generic;

using System.Linq;
using System.ServiceModel;
using Quantum.FrameWorkCore.ExceptionEx;


namespace FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement
{
    public class RecipientProcessor : PaymentProcessor
    {
        public RecipientProcessor(IWmsWorkContext unity)
            : base(unity)
        { }

        protected override string Description
        {
            get { return C.R("Processor_BillingPayStatement_000012"); }//付款
        }

        protected override int Step
        {
            get { return BillingPayStatementStatus.Payment; }
        }

        protected override bool HasPartStep
        {
            get { return true; }
        }

        /// <summary>
        /// Insert and recalculation are passed to Save in this order so that UpdateOrder sums a
        /// total that includes the new row.
        /// </summary>
        public void Exceute(BillingStatementPaymentEditDTO dto)
        {
            IsForward = true;
            CheckExist();
            CheckOrderStatus(BillingPayStatementStatus.Approved, BillingPayStatementStatus.PartPayment);
            CheckReceiveAmount(dto);
            CheckOverReceiveAmount(dto);

            Action addReceipt = () =>
            {
                var entity = WmsAutoMapper.Mapper.Map<BillingStatementPaymentEditDTO, billing_statement_payment>(dto);
                entity.GUID = CommonMethod.GenerateGUID();
                entity.STATEMENT_ID = _order.STATEMENT_ID;
                entity.BILLING_OBJECT_ID = _order.BILLING_OBJECT_ID;
                entity.BILLING_OBJECT_NAME = _order.BILLING_OBJECT_NAME;
                entity.INVOICE_NO = _order.INVOICE_NO;
                CommonMethod.AutoFillModelData(entity, _unity);
                _repo.Insert(entity);
            };

            Save(addReceipt, UpdateOrder);
        }

        private void CheckReceiveAmount(BillingStatementPaymentEditDTO dto)
        {
            // A null amount counts as 0 and is rejected. Negative amounts are rejected too.
            if (dto.PAYMENT_CHARGE.GetValueOrDefault() <= 0)
            {
                throw new BusinessException(C.R("Processor_BillingPayStatement_000013"));//本次付款金额不能为0
            }
        }

        private void CheckOverReceiveAmount(BillingStatementPaymentEditDTO dto)
        {
            // A null unpaid amount counts as 0, so any payment fails. For example, unpaid 700
            // accepts 700 but rejects 800.
            if (dto.PAYMENT_CHARGE.GetValueOrDefault() > _order.UNPAYMENTED_AMOUNT.GetValueOrDefault())
            {
                throw new BusinessException(C.R("Processor_BillingPayStatement_000014"));//本次付款金额不能大于付款单的付款金额
            }
        }

        /// <summary>
        /// Only rows of this statement whose GUID is listed are deleted; unknown GUIDs match
        /// nothing. Afterwards, UpdateOrder picks PartPayment if some but not all of the amount
        /// remains paid, and otherwise the status before Payment.
        /// </summary>
        public void Cancel(List<string> receiptGuids)
        {
            IsForward = false;
            CheckExist();
            CheckOrderStatus(BillingPayStatementStatus.PartPayment, BillingPayStatementStatus.Payment);

            var receipts = _repo.GetByQuery<billing_statement_payment>(n => n.STATEMENT_ID == _order.STATEMENT_ID && receiptGuids.Contains(n.GUID));

            Action cancelReceipt = () =>
            {
                foreach (var receipt in receipts)
                {
                    _repo.Delete(receipt);
                }
            };

            Save(cancelReceipt, UpdateOrder);
        }

        /// <summary>
        /// Collects every payment GUID of the statement and cancels them all through Cancel, which
        /// applies the same checks.
        /// </summary>
        public void CancelAll()
        {
            var receipts = _repo.GetByQuery<billing_statement_payment>(n => n.STATEMENT_ID == _order.STATEMENT_ID);
            Cancel(receipts.Select(n => n.GUID).ToList());
        }
    }
}
