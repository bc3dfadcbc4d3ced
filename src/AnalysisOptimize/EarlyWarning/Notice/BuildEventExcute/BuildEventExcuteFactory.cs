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
        /// Which notice channel (e-mail, enterprise group, system message) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public IBuildEventExcute Create(SCM.WMS7.Model.Models.early_warning_rule_notice ruleNotice)
        {
            throw new System.NotSupportedException("BuildEventExcuteFactory.Create is not in this tree.");
        }
    }
}
