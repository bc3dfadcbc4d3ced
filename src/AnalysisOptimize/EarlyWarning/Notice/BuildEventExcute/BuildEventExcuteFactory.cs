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
    }
}
