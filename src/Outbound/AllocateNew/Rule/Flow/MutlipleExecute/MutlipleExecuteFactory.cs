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

        /// <summary>
        /// The chain the flow manager asks, both links over it: the filter loop (LoopExecute: a filter node walked again for
        /// its next stock group), then the node with several children (MultipleChildExecute).
        /// </summary>
        public IMutlipleExecute Create(FlowManager.IFlowManager flowManager) {
            var loopExecute = new LoopExecute();
            loopExecute.Init(flowManager);
            var multipleChildExecute = new MultipleChildExecute();
            multipleChildExecute.Init(flowManager);
            loopExecute.SetNext(multipleChildExecute);
            return loopExecute;
        }
    }
}
