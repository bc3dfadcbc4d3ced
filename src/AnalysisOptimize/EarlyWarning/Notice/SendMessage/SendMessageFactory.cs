using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    /// <summary>
    /// Holds the work context. No create method is shown in this type.
    /// </summary>
    public class SendMessageFactory
    {
        private IWmsWorkContext context;

        public SendMessageFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Which message sender (inventory or contract) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public ISendMessage Create(SCM.WMS7.Model.Models.early_warning_rule rule)
        {
            throw new System.NotSupportedException("SendMessageFactory.Create is not in this tree.");
        }
    }
}
