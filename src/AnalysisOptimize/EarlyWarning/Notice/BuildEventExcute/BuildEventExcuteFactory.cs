using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    public class BuildEventExcuteFactory
    {
        private IWmsWorkContext context;

        public BuildEventExcuteFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The notice channel of the notice line's NOTICE_MODE, set up on the line; the code is the class name: the tree
        /// shows no other code ("Email", "EnterpriseGroup", "SystemMessage" -> BuildEventExcuteEmail/...EnterpriseGroup/...SystemMessage).
        /// </summary>
        public IBuildEventExcute Create(SCM.WMS7.Model.Models.early_warning_rule_notice ruleNotice)
        {
            IBuildEventExcute product;
            switch (ruleNotice.NOTICE_MODE?.ToLowerInvariant())
            {
                case "email": product = context.Resolve<BuildEventExcuteEmail>(); break;
                case "enterprisegroup": product = context.Resolve<BuildEventExcuteEnterpriseGroup>(); break;
                case "systemmessage": product = context.Resolve<BuildEventExcuteSystemMessage>(); break;
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警通知方式[{0}]没有对应的通知"), ruleNotice.NOTICE_MODE));
            }
            product.Init(ruleNotice);
            return product;
        }
    }
}
