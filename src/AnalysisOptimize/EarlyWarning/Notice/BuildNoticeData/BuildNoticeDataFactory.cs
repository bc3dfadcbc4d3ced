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
    }
}
