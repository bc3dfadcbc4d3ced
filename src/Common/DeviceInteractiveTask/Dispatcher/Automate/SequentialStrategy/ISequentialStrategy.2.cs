/*
 * Init binds a strategy to a passage id and a rule line id, and GetHighestPriorityTask then picks
 * one device interactive task from a list.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    /// <summary>
    /// 顺序作业策略
    /// </summary>
    public interface ISequentialStrategy
    {

        /// <summary>
        /// Both ids are decimals, matching the decimal passage argument that the strategy factory
        /// takes.
        /// </summary>
        void Init(decimal passageId, decimal ruleLineId);

        /// <summary>
        /// 获取最高优先级任务
        /// </summary>
        device_interactive_task GetHighestPriorityTask(List<device_interactive_task> tasks);
    }
}
