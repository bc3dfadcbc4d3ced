/*
 * Picks the result generator for a rule's warning type, resolves it from the work context and
 * binds it to one rule line. Each call initialises the resolved generator with the given detail,
 * so each line in the analysis processor's loop gets a generator set up for that line. The caller
 * must still set conditions before calling Generate.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult
{
    public class GenerateResultFactory
    {
        private readonly IWmsWorkContext context;

        public GenerateResultFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The result generator of the rule's EARLY_WARNING_TYPE, set up on the line; the code is the class name: the tree
        /// shows no other code ("ExpiryDate" -> GenerateResultExpiryDate, "InvAge", "SkuSafeInv", "StaleInv", "VendorSafeInv",
        /// "BillingRent", "Contract" likewise).
        /// </summary>
        public IGenerateResult Create(early_warning_rule rule, early_warning_rule_detail ruleDetail)
        {
            IGenerateResult product;
            // Matching ignores case, so "BillingRent", "billingrent" and "BILLINGRENT" all select
            // the rent generator. A null type yields null, which falls to the default branch.
            switch (rule.EARLY_WARNING_TYPE?.ToLowerInvariant())
            {
                case "expirydate": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv.GenerateResultExpiryDate>(); break;
                case "invage": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv.GenerateResultInvAge>(); break;
                case "skusafeinv": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv.GenerateResultSkuSafeInv>(); break;
                case "staleinv": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv.GenerateResultStaleInv>(); break;
                case "vendorsafeinv": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv.GenerateResultVendorSafeInv>(); break;
                case "billingrent": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Contract.GenerateResultBillingRent>(); break;
                case "contract": product = context.Resolve<SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Contract.GenerateResultContract>(); break;
                // An unknown or missing type stops the analysis with a BusinessException whose
                // localised message carries the type.
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警类型[{0}]没有对应的结果生成"), rule.EARLY_WARNING_TYPE));
            }
            // Must run before Generate, because it stores the rule detail and initialises the
            // compare processor with it.
            product.Init(ruleDetail);
            return product;
        }
    }
}
