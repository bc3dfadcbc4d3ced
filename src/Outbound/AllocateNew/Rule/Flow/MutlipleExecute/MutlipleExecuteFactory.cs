using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute {
    /// <summary>
    /// Builds the IMutlipleExecute chain used by DefaultFlowManager.
    /// </summary>
    public class MutlipleExecuteFactory : IMutlipleExecuteFactory {
        private IWmsWorkContext workContext;

        public MutlipleExecuteFactory(IWmsWorkContext workContext) {
            this.workContext = workContext;
        }
    }
}
