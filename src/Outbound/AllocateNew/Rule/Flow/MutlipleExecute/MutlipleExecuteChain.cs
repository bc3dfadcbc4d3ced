/*
 * Chains re-execution checks. Every link records marks for each choice, but the first link
 * answering yes ends the query, so the later links keep their marks.
 */
using SCM.WMS7.DTO.Api.Component;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute {
    /// <summary>
    /// 多个循环执行判断链路
    /// </summary>
    public abstract class MutlipleExecuteChain : MutlipleExecuteBase {
        private IMutlipleExecute next;

        public void SetNext(IMutlipleExecute next) {
            this.next = next;
        }

        public override bool IsMutipleExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows) {
            if (IsMutipleExecuteInner(flow, executedFlows)) {
                return true;
            }
            if (next == null) {
                return false;
            }
            return next.IsMutipleExecute(flow, executedFlows);
        }

        /// <summary>
        /// The default per-link test is the base mark check; LoopExecute adds its own conditions on
        /// top of it.
        /// </summary>
        public virtual bool IsMutipleExecuteInner(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows) {
            return base.IsMutipleExecute(flow, executedFlows);
        }

        public override void CalcMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow) {
            base.CalcMutliple(flow, childFlow);
            if (next != null) {
                next.CalcMutliple(flow, childFlow);
            }
        }
    }
}
