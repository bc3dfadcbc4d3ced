using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    /// <summary>
    /// Holds the work context. No create method is shown in this type.
    /// </summary>
    public class BuildNoticeDataFactory
    {
        private IWmsWorkContext context;

        public BuildNoticeDataFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Which notice data builder (inventory or contract) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public IBuildNoticeData Create(SCM.WMS7.Model.Models.early_warning_rule rule)
        {
            throw new System.NotSupportedException("BuildNoticeDataFactory.Create is not in this tree.");
        }
    }
}
