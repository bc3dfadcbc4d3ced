/*
 * Runs an allocation rule as a walk over its tree of component nodes. Init registers the rule and
 * stores the stock provider, and it rejects a rule that is missing, not at row version V1, or
 * inactive. Execute must follow Init. Each node's processor is created and executed, and then the
 * flow manager picks the next child. When no child is left, the walk unwinds, calling Exit on each
 * node and asking whether that node should run again.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow {
    public class AllocateFlow : IAllocateFlow {
        private IAllocateRuleRelatedData ruleRelatedData;
        private IComponentProcessorFactory componentProcessorFactory;
        private IAllocationInvProvide allocationInvProvide;
        /// <summary>
        /// Path from the root to the current node; unwinding pops it, so Exit runs deepest-first.
        /// </summary>
        private Stack<ComponentRelationDTO> sequenceFlows;
        private IFlowManager flowManager;
        /// <summary>
        /// Every node unwound during this run, kept across re-executions; the loop check scans it
        /// for allocation nodes.
        /// </summary>
        private List<ComponentRelationDTO> executedFlows;

        public AllocateFlow(IAllocateRuleRelatedData ruleRelatedData, IComponentProcessorFactory componentProcessorFactory, IFlowManager flowManager) {
            this.ruleRelatedData = ruleRelatedData;
            this.componentProcessorFactory = componentProcessorFactory;
            this.flowManager = flowManager;
        }

        public void Init(string ruleId, IAllocationInvProvide allocationInvProvide) {
            ruleRelatedData.Register(ruleId);
            this.allocationInvProvide = allocationInvProvide;
            CheckRuleExist();
            CheckRuleIsActive();
        }

        public void Execute() {
            var flow = ruleRelatedData.GetFlow();
            sequenceFlows = new Stack<ComponentRelationDTO>();
            executedFlows = new List<ComponentRelationDTO>();
            componentProcessorFactory.Init();
            Dfs(flow);
        }

        private void CheckRuleExist() {
            var rule = ruleRelatedData.Get();
            if (rule == null || rule.ROW_VERSION != "V1") {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ALLOCATE_RULE_ID"), ruleRelatedData.RuleId));
            }
        }


        private void CheckRuleIsActive() {
            var rule = ruleRelatedData.Get();
            if (rule.IS_ACTIVE != "Y") {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), C.R("ALLOCATE_RULE_ID"), ruleRelatedData.RuleId));
            }
        }


        private void Dfs(ComponentRelationDTO flow) {
            while (flow != null) {
                var processor = componentProcessorFactory.Create(flow, allocationInvProvide);
                // Pushed before the next child is chosen, so the node stays on the path while its
                // children run.
                sequenceFlows.Push(flow);
                processor.Execute();
                var nextFlow = flowManager.CalcNextFlow(flow);
                // A node naming itself as next would repeat forever, so this raises a business
                // error instead.
                CheckLoopSameFlow(flow, nextFlow);
                flow = nextFlow;
                // Example: root A has child B, and B has child C. C yields no next child, so C,
                // then B, then A are popped and exited, unless one of them is marked to run again.
                // The walk then resumes from that node, with its ancestors still on the stack.
                if (flow == null && sequenceFlows.Count > 0) {
                    while (sequenceFlows.Count > 0) {
                        var currentFlow = sequenceFlows.Pop();
                        if (!executedFlows.Contains(currentFlow)) {
                            executedFlows.Add(currentFlow);
                        }
                        flowManager.GetProcessor(currentFlow).Exit();
                        // A re-executed node is pushed again on the next iteration of the outer
                        // loop.
                        if (flowManager.IsReExecute(currentFlow, executedFlows)) {
                            flow = currentFlow;
                            break;
                        }
                    }
                }
            }
        }
        private void CheckLoopSameFlow(ComponentRelationDTO flow, ComponentRelationDTO nextFlow) {
            if (flow == nextFlow) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]设置有误,循环相同节点"), C.R("ALLOCATE_RULE_ID"), ruleRelatedData.RuleId));
            }
        }
    }
}
