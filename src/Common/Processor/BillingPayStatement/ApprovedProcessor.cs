/*
 * Moves a billing pay statement to or from the Approved step through the checks and save of
 * PaymentProcessor. Exceute marks the move as forward and requires the statement and at least one
 * detail row. It accepts the statement from Submit when IsExistStep finds that step, otherwise
 * from New. Cancel moves backward and only accepts a statement that is currently Approved.
 */
using FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingPayStatement
{
    public class ApprovedProcessor : PaymentProcessor, IApprovedProcessor
    {
        public ApprovedProcessor( IWmsWorkContext unity) : base(unity) { }
        protected override string Description { get => C.R("Processor_BillingPayStatement_000001"); }
        protected override int Step { get => BillingPayStatementStatus.Approved; }
        public void Exceute()
        {
            IsForward = true;
            CheckExist();
            CheckExistDetail();
            CheckOrderStatus(new[] { IsExistStep(BillingPayStatementStatus.Submit) ? BillingPayStatementStatus.Submit : BillingPayStatementStatus.New });
            Save(UpdateOrder);
        }

        public void Cancel()
        {
            IsForward = false;
            CheckExist();
            CheckOrderStatus(new[] { BillingPayStatementStatus.Approved });
            Save(UpdateOrder);
        }
        private void CheckExistDetail()
        {
            // A null result means no detail row carries this statement's ID, so an empty statement
            // cannot be approved.
            if (_repo.Get<billing_pay_statement_detail>(n => n.STATEMENT_ID == _order.STATEMENT_ID) == null)
                throw new BusinessException(C.R("Processor_BillingPayStatement_000002"));
        }

    }
}
