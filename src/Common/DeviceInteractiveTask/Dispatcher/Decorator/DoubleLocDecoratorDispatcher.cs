/*
 * In gray-box mode, rewrites the push list for double-deep location groups where only one location
 * appears among the tasks. For such a location it reuses the task's existing task group, or swaps
 * in an outside task that was already sent. Failing both, it sends a double-move task that shifts
 * the outside LPN to a suggested empty location and merges both tasks into a group. The taskIds
 * list is edited in place and returned. A failed creation is logged under the passage and drops
 * the task from this push.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Decorator
{
	public class DoubleLocDecoratorDispatcher : DecoratorDispatcher
	{
		#region 构造函数
		public DoubleLocDecoratorDispatcher(IWmsWorkContext iocContainer, CacheLocationData locationData, ITaskControlService taskControlService, ILocationManager locationService)
		{
			this.iocContainer = iocContainer;
			this.locationData = locationData;
			this.locationService = locationService;
			this.taskControlService = taskControlService;
		}
		#endregion

		private IWmsWorkContext iocContainer;
		private ITaskControlService taskControlService;
		private CacheLocationData locationData;
		private ILocationManager locationService;

		protected override List<string> Decorator(List<string> taskIds)
		{
			// 模式判断
			if (!locationService.IsGrayBoxMode)
			{
				return taskIds;
			}
			var details = taskControlService.GetTaskToLoc(taskIds);
			var locIds = details.Select(n => n.LOC).Distinct().ToList();
			// 缓存数据
			PrepareData(locIds);

			// Grouping by LOC_GROUP means a group with one entry has only one of its locations
			// among this batch's tasks.
			var doubleLocs = locationData.GetLocations(locIds)
				.Where(n => n.LOC_CATEGORY_SC == "Double" && n.DOUBLE_EXTENSION_RECORD == "20")
				.GroupBy(n => n.LOC_GROUP);
			foreach (var item in doubleLocs)
			{
				// Passage must be positive because it is used to find the outside location and a
				// suggested empty location.
				if ((item.First().PASSAGE ?? 0) <= 0 || item.Count() > 1)
				{
					// 如果不是外侧，或者里外侧都有货，直接跳过
					continue;
				}
				var insideLoc = item.First();
				// 确保是外侧
				var outsideLoc = locationService.GetDoubleOutsideLoc(insideLoc.LOC_GROUP, insideLoc.PASSAGE);
				if (outsideLoc == null)
				{
					continue;
				}
				var insideTaskId = details.First(n => n.LOC == item.First().LOC).DEVICE_INTERACTIVE_TASK_ID;
				// 检查任务组，如果有直接使用
				var groupTaskIds = taskControlService.GetTaskGroups(insideTaskId);
				if (groupTaskIds.Count > 0)
				{
					UsingGroupTasks(taskIds, insideTaskId, groupTaskIds);
					continue;
				}
				// 检查对应外侧有没有已下发的任务
				var outsideTaskId = taskControlService.GetOutsideTaskId(outsideLoc);
				if (!string.IsNullOrEmpty(outsideTaskId))
				{
					// Replaces the inside id in place with the outside id, so the inside task is
					// not pushed in this round.
					UsingOutsideTask(taskIds, outsideTaskId, insideTaskId);
					continue;
				}
				// 没有就占用任务调度生成转储任务
				try
				{
					outsideTaskId = CreateDoubleMoveTask(insideLoc, outsideLoc, insideTaskId);
					// Null means the outside location has no LPN inventory or its LPN_LOCATION is
					// not "10"; the inside task then stays in the list unchanged.
					if (string.IsNullOrEmpty(outsideTaskId))
					{
						continue;
					}
					// 设置任务组
					taskControlService.MergeTaskGroup(insideTaskId, new[] { outsideTaskId, insideTaskId });
					// 获取存在的任务组，并移除，接管任务
					// join 里侧移除，外侧任务加入，里侧任务加入
					AddTaskGroup(taskIds, outsideTaskId, insideTaskId);
				}
				catch (Exception ex)
				{
					SavePushErrorMessage(insideLoc.PASSAGE, ex.Message);
					// The error is recorded against the passage first, then the inside task is
					// left out of this push.
					taskIds.Remove(insideTaskId); // <-- 接管异常
					continue;
				}
			}
			return taskIds;
		}

		private void UsingGroupTasks(List<string> taskIds, string insideTaskId, List<device_interactive_task> groupTaskIds)
		{
			taskIds.Remove(insideTaskId);
			taskIds.AddRange(groupTaskIds.Select(n => n.DEVICE_INTERACTIVE_TASK_ID));
		}

		private void UsingOutsideTask(List<string> taskIds, string outsideTaskId, string insideTaskId)
		{
			var index = taskIds.IndexOf(insideTaskId);
			taskIds[index] = outsideTaskId;
		}

		private static void AddTaskGroup(List<string> taskIds, string outsideTaskId, string insideTaskId)
		{
			// Remove followed by two Adds puts the outside task before the inside one at the end:
			// [A, B, C] with inside B and outside X becomes [A, C, X, B].
			taskIds.Remove(insideTaskId);
			taskIds.Add(outsideTaskId);
			taskIds.Add(insideTaskId);
		}

		private string CreateDoubleMoveTask(location insideLoc, location outsideLoc, string insideTaskId)
		{
			var lpn = locationService.GetLpnInv(outsideLoc.LOC);
			if (lpn == null || lpn.LPN_LOCATION != "10")
			{
				return null;
			}
			var suggestLoc = locationService.GetSuggestLpnDoubleLoc(insideLoc.PASSAGE ?? 0);
			if (string.IsNullOrEmpty(suggestLoc))
			{
				// This exception is caught in Decorator, which logs it and removes the inside task
				// from the list.
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]没有可建议空货位"), C.R(nameof(location.PASSAGE)), insideLoc.PASSAGE));
			}
			var deviceTask = iocContainer.Resolve<DeviceInteractiveTaskBase>(Module.MobileDevice.Code());
			var taskType = DeviceTaskType.DoubleMove.Code();
			// 注册转储任务
			deviceTask.RegisterTaskInfo(taskType, new DeviceInteractiveTaskOptions
			{
				IsMatchTaskId = true,
				IsShowError = true
			});
			var details = deviceTask.GenerateTaskDetailDto(new List<lpn> { lpn }, new InvKey { LOC = suggestLoc });
			// Links the new task to the inside task before it is sent.
			deviceTask.SetFromGroupTaskId(insideTaskId);
			// 直接发送转储任务
			deviceTask.SendTask(taskType, new DeviceTaskDTO(), details);
			// 重置，为后续任务做准备
			deviceTask.ResetToForNewTask();
			return deviceTask.DeviceInteractiveTaskId;
		}

		/// <summary>Stores the error of a relocation that could not be made against its passage (an operation_error_log row, ORDER_ID the passage).</summary>
		private void SavePushErrorMessage(decimal? passage, string message)
		{
			CommonMethod.OrderOperationErrorLog(new operation_error_log
			{
				OPEARTION_MODULE = Module.MobileDevice.Code(),
				OPEARTION_FUNCTION = DeviceTaskType.DoubleMove.Code(),
				OPEARTION_INTERFACE_NAME = nameof(DoubleLocDecoratorDispatcher),
				OPERATION_DEVICE_TYPE = EnumOperationDeviceType.Server.ToString(),
				OPERATION_ERROR_CONTENT = message,
				OPERATION_NAME = DeviceTaskType.DoubleMove.Code(),
				ORDER_ID = passage?.ToString(),
				OPERATION_TYPE = nameof(location.PASSAGE),
			}, iocContainer, iocContainer.Resolve<global::Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>(), CommonMethod.GetWhGid(iocContainer));
		}

		private void PrepareData(List<string> locIds)
		{
			// Called before locationData.GetLocations in Decorator, with the same location ids.
			locationData.RegisterIds(locIds);
		}
	}
}
