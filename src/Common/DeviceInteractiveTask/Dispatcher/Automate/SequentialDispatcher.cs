/*
 * While the location manager is in gray-box mode, picks at most one task per passage for push.
 * GetPushTaskIds loads the open whole-order tasks, and PrepareData records which of their passages
 * already have a task in progress. GetPassageTask then skips those passages and asks each
 * remaining passage's strategies, in order, for a task. passageExecuting is the state shared
 * between these steps, and it is rebuilt on each push.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate
{
	public class SequentialDispatcher : AutomateDispatcherBase
	{
		private ILocationManager locationService;
		private ISequentialStrategyFactory factory;

		#region 构造函数
		public SequentialDispatcher(ILocationManager locationService, ISequentialStrategyFactory factory, IDeviceInteractiveTaskNewRepository repo, ITaskRelatedData relatedData) : base(repo, relatedData)
		{
			this.locationService = locationService;
			this.factory = factory;
		}
		#endregion

		#region 需要父类实现的成员
		protected override TaskIssuedMode IssuedMode => TaskIssuedMode.WholeOrder;
		#endregion

		/// <summary>
		/// 过滤条件：只查询通道条件为0
		/// </summary>
		/// <returns></returns>
		protected override List<ConditionItem> GetTaskFilters()
		{
			var filters = base.GetTaskFilters();
			filters.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.PASSAGE),
				Method = QueryMethod.IsNull,
				Value = 0m
			});
			return filters;
		}

		public override List<string> GetPushTaskIds()
		{
			// Outside gray-box mode nothing is pushed and no query runs.
			if (!locationService.IsGrayBoxMode)
			{
				return new List<string>();
			}
			var tasks = GetTasks();
			// Must run before GetPassageTask, which reads passageExecuting.
			PrepareData(tasks);
			// Tasks with a null passage are grouped under passage 0, and each group yields its
			// chosen task or none; with three passages of which one is busy, at most two ids come
			// back.
			return tasks.GroupBy(n => n.PASSAGE)
				.Select(n => GetPassageTask(n.Key ?? 0, n.ToList()))
				.Where(n => n != null)
				.Select(n => n.DEVICE_INTERACTIVE_TASK_ID)
				.ToList();
		}

		private void PrepareData(List<device_interactive_task> tasks)
		{
			var passages = tasks.Select(n => n.PASSAGE).Distinct().ToArray();
			var query = new QueryModel();
			// A task counts as in progress when its status is anything other than open, cancelled
			// or succeeded.
			query.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.EXECUTE_STATUS),
				Method = QueryMethod.NoContains,
				Value = new[] {
					SendTask.ExecuteStatus.Open.Ordinal(),
					SendTask.ExecuteStatus.Cancelled.Ordinal(),
					SendTask.ExecuteStatus.Succeed.Ordinal()
				}
			});
			query.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.PASSAGE),
				Method = QueryMethod.Contains,
				Value = passages
			});
			var passageExecutings = Repo.GetPassageIds(query).ToHashSet();
			// Maps each passage of the loaded tasks to whether it has an in-progress task, with
			// null passages keyed as 0.
			passageExecuting = passages.ToDictionary(n => n ?? 0, n => passageExecutings.Contains(n ?? 0));
		}

		private Dictionary<decimal, bool> passageExecuting;

		private device_interactive_task GetPassageTask(decimal passage, List<device_interactive_task> tasks)
		{
			if (IsPassageHasUncompletedTask(passage))
			{
				return null;
			}
			var strategies = factory.MatchStrategies(passage);
			foreach (var strategy in strategies)
			{
				var heightTask = strategy.GetHighestPriorityTask(tasks);
				if (heightTask != null)
				{
					return heightTask;
				}
			}
			return null;
		}

		private bool IsPassageHasUncompletedTask(decimal passage)
		{
			return passageExecuting.ContainsKey(passage) && passageExecuting[passage];
		}
	}
}
