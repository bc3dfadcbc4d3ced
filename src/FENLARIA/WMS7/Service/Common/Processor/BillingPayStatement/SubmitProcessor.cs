/*
 * Submits a new payment statement and undoes the submission. Exceute requires the statement to
 * exist, to have at least one detail row and to be New. It then moves the statement to Submit
 * through UpdateOrder, which also posts the submit event. Cancel requires Submit status and moves
 * the statement back to the step before it, resetting the Submit row to New.
 */
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using FENLARIA.CDP.WMS7;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service;

using System.ServiceModel;
using Quantum.FrameWorkCore.ExceptionEx;


namespace FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement
{
    public class SubmitProcessor : PaymentProcessor
    {
        public SubmitProcessor(IWmsWorkContext unity)
            : base(unity)
        { }

        protected override string Description
        {
            get { return C.R("Processor_BillingPayStatement_000015"); }//提交
        }

        protected override int Step
        {
            get { return BillingPayStatementStatus.Submit; }
        }

        public void Exceute()
        {
            IsForward = true;
            CheckExist();
            CheckExistDetail();
            CheckOrderStatus(BillingPayStatementStatus.New);

            this.UpdateOrder();
        }

        public void Cancel()
        {
            IsForward = false;
            CheckExist();
            CheckOrderStatus(BillingPayStatementStatus.Submit);

            Save(this.UpdateOrder);
        }

        /// <summary>
        /// A single detail row is enough to pass.
        /// </summary>
        private void CheckExistDetail()
        {
            if (_repo.Get<billing_pay_statement_detail>(n => n.STATEMENT_ID == _order.STATEMENT_ID) == null)
            {
                throw new BusinessException(C.R("Processor_BillingPayStatement_000002"));//没有订单明细！
            }
        }
    }
}
