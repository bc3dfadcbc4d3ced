/*
 * Keeps a stack of nodes marked for re-execution. CalcMutliple pushes a node when a next child
 * exists and the subclass test agrees. IsMutipleExecute says yes for a marked node and removes the
 * most recent mark.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute {
    /// <summary>
    /// 循环执行判断抽象类
    /// </summary>
    public abstract class MutlipleExecuteBase : IMutlipleExecute {
        /// <summary>
        /// Marks are made while walking down and consumed, one per yes answer, while unwinding.
        /// </summary>
        private Stack<ComponentRelationDTO> mutlipleFlows;

        public IFlowManager FlowManager {
            get;private set;
        }

        public MutlipleExecuteBase() {
            mutlipleFlows = new Stack<ComponentRelationDTO>();
        }

        public void Init(IFlowManager flowManager) {
            FlowManager = flowManager;
        }

        /// <summary>
        /// 是否多次执行
        /// </summary>
        public virtual bool IsMutipleExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows) {
            var isExecuted = mutlipleFlows.Contains(flow);
            if (isExecuted) {
                mutlipleFlows.Pop();
            }
            return isExecuted;
        }

        /// <summary>
        /// 计算保存是否重新执行
        /// </summary>
        public virtual void CalcMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow) {
            if (childFlow != null && IsMutliple(flow, childFlow)) {
                mutlipleFlows.Push(flow);
            }
        }

        protected abstract bool IsMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow);
    }
}
