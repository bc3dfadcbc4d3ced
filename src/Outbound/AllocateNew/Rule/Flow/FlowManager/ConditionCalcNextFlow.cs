/*
 * Chooses the next child of a condition node by matching each child's Weight against the condition
 * processor's Result. A matching child that is not complete wins; failing that, the first matching
 * child is taken. If the chosen child is already complete, the child matching GetNextResult is
 * used when IsCanGoNextIfNoMatchResult is set; otherwise the result is null.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager {
    public class ConditionCalcNextFlow : NormalCalcNextFlow {
        public override ComponentRelationDTO CalcNextFlow(ComponentRelationDTO flow) {
            var processor = manager.GetProcessor(flow) as ConditionProcessor;
            // Without a condition processor there is no result to match, so the node has no next
            // child.
            if (processor == null) {
                return null;
            }
            var nextFlow = GetChildFlow(flow, processor.Result);
            if (nextFlow == null) {
                nextFlow = GetChildFlow(flow, processor.Result, true);
            }
            if (nextFlow != null) {
                var nextProcessor = manager.GetProcessor(nextFlow);
                if (nextProcessor != null && nextProcessor.IsComplete) {
                    nextFlow = string.IsNullOrEmpty(processor.GetNextResult()) ? null : (processor.IsCanGoNextIfNoMatchResult ? GetChildFlow(flow, processor.GetNextResult()) : null);
                }
            }
            return nextFlow;
        }

        /// <summary>
        /// 获取下个条件分支节点
        /// </summary>
        private ComponentRelationDTO GetChildFlow(ComponentRelationDTO flow, string weight = null, bool isIncludeComplete = false) {
            if (StringHelper.IsEmpty(flow.ChildComponents)) {
                return null;
            }
            foreach (var child in flow.ChildComponents) {
                // A null or empty weight matches every child, which reduces this to returning the
                // first incomplete child.
                if (string.IsNullOrEmpty(weight) || child.Weight == weight) {
                    var processor = manager.GetProcessor(child);
                    if (isIncludeComplete || processor == null || !processor.IsComplete) {
                        return child;
                    }
                }
            }
            return null;
        }
    }
}
