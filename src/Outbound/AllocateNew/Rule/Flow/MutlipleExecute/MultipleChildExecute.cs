/*
 * Marks a node with more than one child when the child chosen next is not complete. On unwind, the
 * node then runs again to pick its next child.
 */
using SCM.WMS7.DTO.Api.Component;
using System;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute {
    /// <summary>
    /// 子节点中存在未完成的节点
    /// </summary>
    public class MultipleChildExecute : MutlipleExecuteChain {
        protected override bool IsMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow) {
            if (flow.ChildComponents.Count <= 1) {
                return false;
            }
            var processor = FlowManager.GetProcessor(childFlow);
            return processor == null || !processor.IsComplete;
        }
    }
}
