/*
 * Closes a receivable billing statement. After the inherited existence check, only a statement in
 * New or Recipient status may close, and the inherited Save with UpdateOrder persists it under the
 * Closed step.
 */
using Quantum.Framework;
using SCM.Contract.WMS7.Processor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
    /// <summary>
    /// 关闭处理器
    /// </summary>
    public class ClosedProcessor : ReceivableProcessor
    {
        public ClosedProcessor(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// 描述
        /// </summary>
        protected override string Description
        {
            get
            {
                return Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingPayStatement_000003");//"关闭";
            }
        }

        /// <summary>
        /// 步骤
        /// </summary>
        protected override int Step
        {
            get
            {
                // The step value comes from CommonStatus rather than BillingRecStatementStatus,
                // unlike the approval processor.
                return CommonStatus.Closed;
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            IsForward = true;
            CheckExist();
            CheckOrderStatus(BillingRecStatementStatus.New, BillingRecStatementStatus.Recipient);
            Save(UpdateOrder);
        }
    }
}
