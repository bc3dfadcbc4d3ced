using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构建条件生成器
    /// </summary>
    public class BuildConditionFactory
    {
        IWmsWorkContext context;

        /// <summary>
        /// Holds the work context for creating condition builders.
        /// </summary>
        public BuildConditionFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The condition builder of the rule's module, set up on the rule; the code is the class name: the tree shows no other
        /// code (EARLY_WARNING_MODULE "Inv" -> BuildConditionInv, "Contract" -> BuildConditionContract).
        /// </summary>
        public IBuildCondition Create(SCM.WMS7.Model.Models.early_warning_rule rule)
        {
            IBuildCondition product;
            switch (rule.EARLY_WARNING_MODULE?.ToLowerInvariant())
            {
                case "inv": product = context.Resolve<BuildConditionInv>(); break;
                case "contract": product = context.Resolve<BuildConditionContract>(); break;
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警模块[{0}]没有对应的条件生成"), rule.EARLY_WARNING_MODULE));
            }
            product.Init(rule);
            return product;
        }
    }
}
