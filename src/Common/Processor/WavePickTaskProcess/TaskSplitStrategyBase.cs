/*
 * Base for the strategies that split a list of pick-task rows into task bundles
 * (WavePickTaskInfo). Callers set the generation rule with SetRule, and optionally a
 * pre-processor, before calling Split, since subclasses read both.
 */
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public abstract class TaskSplitStrategyBase
    {
        protected IWmsWorkContext unity;
        protected generate_task_rule_detail rule;
        /// <summary>
        /// 拆分策略执行前处理
        /// </summary>
        protected IDataProcessor<WavePickTaskReturn> preProcess;
        public TaskSplitStrategyBase(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
        /// <summary>
        /// Each subclass decides here how the rows are bundled.
        /// </summary>
        public abstract List<WavePickTaskInfo> Split(List<WavePickTaskReturn> details);

        public void SetRule(generate_task_rule_detail taskRuleDetail)
        {
            rule = taskRuleDetail;
        }
        public void SetPreProcess(IDataProcessor<WavePickTaskReturn> preProcess)
        {
            this.preProcess = preProcess;
        }
    }
}
