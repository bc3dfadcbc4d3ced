/*
 * Rewrites one step inside an operation flow string. The flow is a chain of step segments joined
 * by "-->". Update builds the new segment for a step from the FlowStatus template that the process
 * status selects. It swaps that segment in place of the one naming the step, keeping the other
 * segments and their order. Subclasses can supply more template arguments through
 * GetStepFlowTemplateArgs.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OperationFlow
{
    public class DefaultOperationFlow : IOperationFlow
    {
        private OperationFlowOptions options;

        public void SetOptions(OperationFlowOptions options)
        {
            this.options = options;
        }

        public string Update(string flow, string stepName, int processStatus)
        {
            // A null or empty flow comes back unchanged, without checking that the step exists.
            if (string.IsNullOrEmpty(flow))
            {
                return flow;
            }
            var stepFlow = GenerateStepFlow(stepName, processStatus);
            return Update(flow, stepName, stepFlow);
        }

        private string Update(string flow, string stepName, string stepFlow)
        {
            // Empty segments are dropped, so a doubled separator does not survive into the result.
            List<string> flows = flow.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string currStepFlow = null;
            foreach (var item in flows)
            {
                // A segment matches when it holds the step name between > and <: step Pick matches
                // "<i>Pick</i>" but not ">Picking<". The first match wins, and a missing step
                // throws in CheckStepExists.
                currStepFlow = flows.FirstOrDefault(f => f.Contains($">{stepName}<"));
                if (currStepFlow != null) break;
            }
            CheckStepExists(currStepFlow, stepName);

            var index = flows.IndexOf(currStepFlow);
            flows[index] = stepFlow;

            return flows.Plain("-->");
        }

        private void CheckStepExists(string currStepFlow, string stepName)
        {
            if (string.IsNullOrEmpty(currStepFlow))
            {
                throw new BusinessException(string.Format(C.R("流程[{0}]不存在"), stepName));
            }
        }

        private string GenerateStepFlow(string stepName, int processStatus)
        {
            string flowTemplate = null;
            // Any status other than New, Processing or Complete leaves the template null, and
            // string.Format then throws.
            if (processStatus == ProcessStatus.New)
            {
                flowTemplate = FlowStatus.New;
            }
            else if (processStatus == ProcessStatus.Processing)
            {
                flowTemplate = FlowStatus.Processing;
            }
            else if (processStatus == ProcessStatus.Complete)
            {
                flowTemplate = FlowStatus.Complete;
            }
            return string.Format(flowTemplate, GetStepFlowTemplateArgs(stepName));
        }

        /// <summary>
        /// 获取流程模板参数
        /// </summary>
        /// <param name="stepName">单个步骤的名称</param>
        /// <returns></returns>
        protected virtual object[] GetStepFlowTemplateArgs(string stepName)
        {
            return new object[] { stepName };
        }
    }
}
