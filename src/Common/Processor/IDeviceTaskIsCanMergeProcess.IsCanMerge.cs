/*
 * Decides whether a new device interactive task can be merged with an old one, and exposes whether
 * new tasks need grouping.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 设备交互任务是否可以合并
    /// </summary>
    public interface IDeviceTaskIsCanMergeProcess
    {
        /// <summary>
        /// 是否需要合并新生成的任务
        /// </summary>
        bool IsGroupForNewTask { get; }

        bool IsCanMerge(device_interactive_task oldTask, device_interactive_task newTask);
    }
}
