using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    /// <summary>
    /// Gives the notice data builder of a rule (its choice is not shown in the tree; see Create).
    /// </summary>
    public class BuildNoticeDataFactory
    {
        private IWmsWorkContext context;

        public BuildNoticeDataFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The notice data builder of the rule's module, set up on the rule; the code is the class name: the tree shows no
        /// other code (EARLY_WARNING_MODULE "Inv" -> BuildNoticeDataInv, "Contract" -> BuildNoticeDataContract).
        /// </summary>
        public IBuildNoticeData Create(SCM.WMS7.Model.Models.early_warning_rule rule)
        {
            IBuildNoticeData product;
            switch (rule.EARLY_WARNING_MODULE?.ToLowerInvariant())
            {
                case "inv": product = context.Resolve<BuildNoticeDataInv>(); break;
                case "contract": product = context.Resolve<BuildNoticeDataContract>(); break;
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警模块[{0}]没有对应的通知数据"), rule.EARLY_WARNING_MODULE));
            }
            product.Init(rule.EARLY_WARNING_RULE_ID);
            return product;
        }
    }
}
