/*
 * Returns the first child, in list order, whose processor is absent or not complete. A node with
 * no children, or only completed ones, has no next child. SetManager must be called before use.
 */
using SCM.WMS7.DTO.Api.Component;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager {
    public class NormalCalcNextFlow : ICalcNextFlow {
        protected IFlowManager manager;

        public void SetManager(IFlowManager manager) {
            this.manager = manager;
        }

        public virtual ComponentRelationDTO CalcNextFlow(ComponentRelationDTO flow) {
            if (flow.ChildComponents == null || flow.ChildComponents.Count == 0) {
                return null;
            }
            foreach (var child in flow.ChildComponents) {
                var processor = manager.GetProcessor(child);
                if (processor == null || !processor.IsComplete) {
                    return child;
                }
            }
            return null;
        }
    }
}
