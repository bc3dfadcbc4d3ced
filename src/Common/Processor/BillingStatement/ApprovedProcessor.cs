/*
 * Approves a receivable billing statement, or takes approval back, using the workflow inherited
 * from ReceivableProcessor. Exceute marks the step as forward and requires that the statement
 * exists and has at least one detail row. It then expects Submit status if that step is
 * configured, or New status otherwise, and saves through UpdateOrder. Cancel runs the same save
 * path with IsForward set to false.
 */
using Quantum.Framework;
using SCM.Contract.WMS7.Processor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
    /// <summary>
    /// 同意处理器
    /// </summary>
    public class ApprovedProcessor : ReceivableProcessor, IApprovedProcessor
    {
        public ApprovedProcessor(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// 描述
        /// </summary>
        protected override string Description
        {
            get
            {
                return Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingPayStatement_000001");//"同意";
            }
        }

        /// <summary>
        /// 步骤
        /// </summary>
        protected override int Step
        {
            get
            {
                return BillingRecStatementStatus.Approved;
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            /*---------------步骤----------------
            1、检查原始数据有效性
            2、检查状态
            3、检查是否存在明细
            4、更新单据状态
            -----------------------------------*/

            IsForward = true;
            CheckExist();
            CheckExistDetail();
            // The required prior status depends on configuration: when a Submit step exists the
            // statement must already be submitted, and when it does not, approval starts from New.
            int checkStatus = BillingRecStatementStatus.New;
            if (IsExistStep(BillingRecStatementStatus.Submit))
            {
                checkStatus = BillingRecStatementStatus.Submit;
            }
            CheckOrderStatus(checkStatus);
            Save(UpdateOrder);
        }

        /// <summary>
        /// 取消
        /// </summary>
        public void Cancel()
        {
            IsForward = false;
            CheckExist();
            // Only an Approved statement can be cancelled, and unlike Exceute, no check for detail
            // rows is made here.
            CheckOrderStatus(BillingRecStatementStatus.Approved);
            Save(UpdateOrder);
        }

        /// <summary>
        /// 检查是否存在明细
        /// </summary>
        private void CheckExistDetail()
        {
            // Fetching any single detail row with this STATEMENT_ID is enough, because a null
            // result means the statement has no lines and approval is refused.
            var r = _repo.Get<SCM.WMS7.Model.Models.billing_rec_statement_detail>(n => n.STATEMENT_ID == _order.STATEMENT_ID);
            if (r == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingPayStatement_000002"));//该单据不存在明细
            }
        }
    }
}
