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
    }
}
