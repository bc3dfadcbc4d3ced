/*
 * Compares an existing device_interactive_task with an incoming one to decide whether they can
 * merge.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor
{
	/// <summary>
	/// 任务合并判断处理接口
	/// </summary>
	public interface IDeviceTaskIsCanMergeProcess
	{
		/// <summary>
		/// 是否生成新任务组
		/// </summary>
		bool IsGroupForNewTask { get; }

		bool IsCanMerge(device_interactive_task oldTask, device_interactive_task newTask);
	}
}
