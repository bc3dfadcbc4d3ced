/*
 * Submits a statement or withdraws its submission. Exceute requires at least one detail row and
 * the New status, then UpdateOrder moves the statement forward to Submit and marks the rows it
 * passes Complete. Cancel requires the Submit status and a next step that is still New, then moves
 * the statement back to the row before Submit.
 */
using System;
using DTO = SCM.WMS7.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
    /// <summary>
    /// 提交
    /// </summary>
    public class SubmitProcessor: ReceivableProcessor
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public SubmitProcessor(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override string Description => C.R( C.R("Processor_BillingPayStatement_000015"));

        protected override int Step => DTO.Enum.BillingRecStatementStatus.Submit;


        /// <summary>
        /// 执行提交
        /// </summary>
        public void Exceute()
        {
            IsForward = true;
            CheckExist();
            CheckExistDetail();
            CheckOrderStatus(DTO.Enum.BillingRecStatementStatus.New);
            // Because the Step is Submit, UpdateOrder changes only the status rows here and does
            // not recompute the amounts.
            Save(   UpdateOrder);
        }

        /// <summary>
        /// 取消提交
        /// </summary>
        public void Cancel()
        {
            IsForward = false;
            CheckExist();
            CheckOrderStatus(DTO.Enum.BillingRecStatementStatus.Submit);
            Save(UpdateOrder);
        }

        private void CheckExistDetail()
        {
            // Any single detail row of the statement is enough to allow submission.
            var existDetail = _repo.Get<billing_rec_statement_detail>(n => n.STATEMENT_ID == _order.STATEMENT_ID, false);
            if (existDetail == null)
                throw new BusinessException(C.R("Processor_BillingPayStatement_000002"));
        }
    }
}
