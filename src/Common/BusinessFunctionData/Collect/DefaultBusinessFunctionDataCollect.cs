/*
 * Keeps the steps of one business function in the order they were added, each under a unique name.
 * Add refuses a name that is already used, and Get returns null for an unknown name.
 * GetLastStepName walks the names in that order and picks the last step reached before the first
 * skipped one.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 业务功能执行数据采集
    /// </summary>
    public class DefaultBusinessFunctionDataCollect : IBusinessFunctionDataCollect
    {
        /// <summary>
        /// Holds the insertion order, which the dictionary below does not keep. Add updates both
        /// collections together.
        /// </summary>
        private List<string> stepNames;

        private Dictionary<string, IBusinessFunctionStepDataCollect> steps = new Dictionary<string, IBusinessFunctionStepDataCollect>();

        public DefaultBusinessFunctionDataCollect()
        {
            this.stepNames = new List<string>();
        }

        public System.Collections.Generic.IList<string> StepNames
        {
            get { return stepNames; }
        }

        public SCM.WMS7.DTO.Enum.FunctionName Name
        {
            get;
            set;
        }

        public void Add(string stepName, IBusinessFunctionStepDataCollect step)
        {
            // The check runs first, so a duplicate throws before either collection changes.
            // Without it, steps.Add would throw only after stepNames already held the name.
            this.CheckAreadyHasStep(stepName);
            this.stepNames.Add(stepName);
            this.steps.Add(stepName, step);
        }

        private void CheckAreadyHasStep(string stepName)
        {
            if (this.stepNames.Contains(stepName)) throw new BusinessException(string.Format("数据采集[{0}]步骤[{1}]已添加", this.Name.GetDescription(), stepName));
        }

        public IBusinessFunctionStepDataCollect Get(string stepName)
        {
            if (!this.steps.ContainsKey(stepName)) return null;
            return this.steps[stepName];
        }
      
        /// <summary>
        /// 获取最后一步
        /// （算上非跳过的）
        /// </summary>
        /// <returns></returns>
        public string GetLastStepName()
        {
            string rtn = null;
            foreach (var name in this.StepNames)
            {
                // The loop stops at the first skipped step. Example: steps A, B (skipped), C give
                // A. If A is skipped, rtn stays null and the final name, C, is returned. With no
                // steps the result is null.
                if (this.Get(name).IsSkipStep) break;
                rtn = name;
            }
            if (rtn == null) return this.StepNames.LastOrDefault();
            return rtn;
        }
    }
}
