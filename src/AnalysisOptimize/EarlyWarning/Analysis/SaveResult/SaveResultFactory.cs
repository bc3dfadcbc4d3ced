using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.SaveResult
{
    /// <summary>
    /// Picks the save method, inventory or contract, that matches the rule's type.
    /// </summary>
    public class SaveResultFactory
    {
        private readonly IWmsWorkContext context;

        public SaveResultFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The result saver of the rule's module; the code is the class name: the tree shows no other code
        /// (EARLY_WARNING_MODULE "Inv" -> SaveResultInv, "Contract" -> SaveResultContract).
        /// </summary>
        public ISaveResult Create(early_warning_rule rule)
        {
            ISaveResult product;
            switch (rule.EARLY_WARNING_MODULE?.ToLowerInvariant())
            {
                case "inv": product = context.Resolve<SaveResultInv>(); break;
                case "contract": product = context.Resolve<SaveResultContract>(); break;
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警模块[{0}]没有对应的结果保存"), rule.EARLY_WARNING_MODULE));
            }
            return product;
        }
    }
}
