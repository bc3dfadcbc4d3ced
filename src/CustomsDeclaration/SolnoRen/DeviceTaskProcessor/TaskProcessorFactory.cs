/*
 * Chooses a processor for the current task by joining its MODULE and TASK_TYPE and looking the
 * result up in a fixed three-entry table, ignoring case. Only the chosen processor is resolved
 * from the work context. An unmatched name throws a BusinessException that includes the name.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    public class TaskProcessorFactory
    {
        private IWmsWorkContext _unity;

        private ITaskControlService _taskService;

        public TaskProcessorFactory(IWmsWorkContext unity, ITaskControlService taskService)
        {
            _unity = unity;
            _taskService = taskService;
        }

        /// <summary>
        /// The processor beside this factory whose name (less "TaskProcessor") equals the current task's
        /// MODULE + TASK_TYPE, e.g. OutBound + Stockup gives OutBoundStockupTaskProcessor.
        /// </summary>
        public ITaskProcessor CreateInstance()
        {
            // The values are factories, so building the table resolves nothing; e.g. MODULE
            // "outbound" and TASK_TYPE "STOCKUP" match OutBoundStockup.
            var processors = new Dictionary<string, Func<ITaskProcessor>>(StringComparer.OrdinalIgnoreCase)
            {
                { "InBoundPutaway", () => _unity.Resolve<InBoundPutawayTaskProcessor>() },
                { "InvMoveAllocate", () => _unity.Resolve<InvMoveAllocateTaskProcessor>() },
                { "OutBoundStockup", () => _unity.Resolve<OutBoundStockupTaskProcessor>() },
            };
            // A null task or null parts concatenate as empty strings, so a missing task gives an
            // empty name that matches nothing and throws.
            var name = _taskService.Task?.MODULE + _taskService.Task?.TASK_TYPE;
            if (!processors.TryGetValue(name, out var create))
            {
                throw new BusinessException(C.R("设备任务未匹配到处理器") + ":" + name);
            }
            return create();
        }
    }
}
