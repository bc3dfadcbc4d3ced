using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    /// <summary>
    /// Gives the message sender of a rule (its choice is not shown in the tree; see Create).
    /// </summary>
    public class SendMessageFactory
    {
        private IWmsWorkContext context;

        public SendMessageFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The message sender of the rule's module; the code is the class name: the tree shows no other code
        /// (EARLY_WARNING_MODULE "Inv" -> SendMessageInv, "Contract" -> SendMessageContract).
        /// </summary>
        public ISendMessage Create(SCM.WMS7.Model.Models.early_warning_rule rule)
        {
            ISendMessage product;
            switch (rule.EARLY_WARNING_MODULE?.ToLowerInvariant())
            {
                case "inv": product = context.Resolve<SendMessageInv>(); break;
                case "contract": product = context.Resolve<SendMessageContract>(); break;
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警模块[{0}]没有对应的消息发送"), rule.EARLY_WARNING_MODULE));
            }
            return product;
        }
    }
}
