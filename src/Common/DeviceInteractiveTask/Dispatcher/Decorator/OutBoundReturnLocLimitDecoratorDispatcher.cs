/*
 * Removes from the candidate task ids any task whose details use an LPN that a processing package
 * single-move task also uses. It finds the processing tasks first, then their distinct LPNs, then
 * the candidates sharing one of them. The remaining ids keep their order.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Decorator
{
	/// <summary>
	/// 出库回库上架并发控制装饰器
	/// </summary>
	public class OutBoundReturnLocLimitDecoratorDispatcher : DecoratorDispatcher
	{
		public OutBoundReturnLocLimitDecoratorDispatcher(CrudRepositoryBase repo, ITaskControlService taskControlService)
		{
			this.taskControlService = taskControlService;
			this.repo = repo;
		}

		private CrudRepositoryBase repo;
		private ITaskControlService taskControlService;

		/// <summary>
		/// 去除有重复LPN执行中的任务
		/// </summary>
		/// <param name="taskIds"></param>
		/// <returns></returns>
		protected override List<string> Decorator(List<string> taskIds)
		{
			var qm = new QueryModel();
			qm.Items.Add(new ConditionItem { Field = nameof(device_interactive_task.MODULE), Value = Module.Package.Code() });
			qm.Items.Add(new ConditionItem { Field = nameof(device_interactive_task.TASK_TYPE), Value = DeviceTaskType.SingleMove.Code() });
			// 获取执行中任务
			var processTaskIds = taskControlService.GetProcessingTaskIds(qm);
			// With no processing task nothing can collide, and the details are not queried.
			if (processTaskIds.Count == 0)
			{
				return taskIds;
			}
			// 获取执行中任务的LPN
			var lpnIds = repo.GetQueryableByQuery<device_interactive_task_detail>(n => processTaskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID) && !string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != DataNull.TheNull, false).Select(n => n.LPN_ID).Distinct().ToList();
			if (lpnIds.Count == 0)
			{
				return taskIds;
			}
			// 去除有重复任务的
			var busyTaskIds = repo.GetQueryableByQuery<device_interactive_task_detail>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID) && lpnIds.Contains(n.LPN_ID), false).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
			// Example: a processing task holds LPN L1, candidate T1 also uses L1 and T2 uses L2,
			// so only T2 remains.
			taskIds = taskIds.Where(n => !busyTaskIds.Contains(n)).ToList();
			return taskIds;
		}
	}
}
