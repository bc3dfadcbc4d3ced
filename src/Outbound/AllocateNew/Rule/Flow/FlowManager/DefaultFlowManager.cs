/*
 * Decides where the walk goes next and whether an unwound node runs again. Condition nodes go to
 * the condition calculator and all other nodes to the normal one. Every choice is also reported to
 * the re-execution chain so it can mark nodes. The calculators and the chain all reach processors
 * through this manager.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager {
    public class DefaultFlowManager : IFlowManager, ICalcNextFlow {
        private IMutlipleExecute mutlipleExecute;
        private NormalCalcNextFlow normalCalcNextFlow;
        private ConditionCalcNextFlow conditionCalcNextFlow;
        private IComponentProcessorFactory componentProcessorFactory;

        public DefaultFlowManager(IMutlipleExecuteFactory mutlipleExecuteFactory, NormalCalcNextFlow normalCalcNextFlow, ConditionCalcNextFlow conditionCalcNextFlow, IComponentProcessorFactory componentProcessorFactory) {
            // The chain and both calculators receive this instance here, before any next-child
            // calculation.
            mutlipleExecute = mutlipleExecuteFactory.Create(this);
            this.normalCalcNextFlow = normalCalcNextFlow;
            this.conditionCalcNextFlow = conditionCalcNextFlow;
            normalCalcNextFlow.SetManager(this);
            conditionCalcNextFlow.SetManager(this);
            this.componentProcessorFactory = componentProcessorFactory;
        }

        public IComponentProcessor GetProcessor(ComponentRelationDTO flow) {
            return componentProcessorFactory.GetCreated(flow);
        }

        public bool IsReExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows) {
            var isMutilp = mutlipleExecute.IsMutipleExecute(flow, executedFlows);
            if (!isMutilp) {
                // A node that will not run again drops its temporary rows, so a later visit starts
                // fresh; a node that will run again keeps them.
                var processor = GetProcessor(flow) as ITemporaryDataProcessor;
                if (processor == null) {
                    return isMutilp;
                }
                processor.ClearData();
            }
            return isMutilp;
        }

        public ComponentRelationDTO CalcNextFlow(ComponentRelationDTO flow) {
            var nextFlow = InnerCalcNextFlow(flow);//计算下个子节点信息
            // Marks are recorded only after the child is chosen, and the chain ignores a null
            // child.
            mutlipleExecute.CalcMutliple(flow, nextFlow);
            return nextFlow;
        }

        private ComponentRelationDTO InnerCalcNextFlow(ComponentRelationDTO flow) {
            ComponentRelationDTO child = null;
            if (flow.Type == ComponentType.Condition.OrdinalCode()) {
                child = conditionCalcNextFlow.CalcNextFlow(flow);
            } else {
                child = normalCalcNextFlow.CalcNextFlow(flow);
            }
            return child;
        }
    }
}
