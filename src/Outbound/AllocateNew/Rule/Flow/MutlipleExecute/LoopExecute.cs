/*
 * Re-runs an inventory filter node on unwind so that allocation is retried with its next stock
 * group.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute {
    /// <summary>
    /// 循环: 分摊节点分摊不完成时，从筛选节点开始判断是否存在循环
    /// </summary>
    public class LoopExecute : MutlipleExecuteChain {
        public override bool IsMutipleExecuteInner(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows) {
            if (base.IsMutipleExecuteInner(flow, executedFlows)) {
                // Only filter-type nodes are marked by this link. The base check has already
                // consumed the mark, whether or not the loop goes ahead.
                var processor = FlowManager.GetProcessor(flow) as FilterProcessor;
                if (processor.HasNextGroup && HasAllocateUncompleted(executedFlows)) {
                    // Every executed node becomes incomplete again so the next-child search visits
                    // them for the new group; executedFlows itself is kept.
                    ResetComponent(executedFlows);
                    processor.GoNext();
                    return true;
                }
            }
            return false;
        }

        private void ResetComponent(List<ComponentRelationDTO> executedFlows) {
            foreach (var executedFlow in executedFlows) {
                FlowManager.GetProcessor(executedFlow).IsComplete = false;
            }
        }

        private bool HasAllocateUncompleted(List<ComponentRelationDTO> executedFlows) {
            // True when any executed allocation node's strategy did not finish.
            return executedFlows.Where(n => n.Type == ComponentType.Allocate.OrdinalCode()).Any(n => !((AllocateProcessor)FlowManager.GetProcessor(n)).IsAllocateComplete);
        }

        protected override bool IsMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow) {
            return flow.Type == ComponentType.InvFilter.OrdinalCode();
        }
    }
}
