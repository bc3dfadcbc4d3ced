/*
 * Loads the open device interactive tasks in one unpaged query and, by default, returns all their
 * ids for push. The query combines the open-status condition, the subclass's GetTaskFilters and
 * any filter set through SetTaskFilter, in that order. Subclasses narrow it by overriding
 * GetTaskFilters or GetPushTaskIds.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher
{
	/// <summary>
	/// 调度器基类
	/// </summary>
	public abstract class DispatcherBase : IDispatcher
	{
		#region 构造函数
		protected DispatcherBase(IDeviceInteractiveTaskNewRepository repo,ITaskRelatedData relatedData)
		{
			this.repo = repo;
			this.relatedData = relatedData;
		}
		#endregion

		#region 需要子类使用的变量/方法
		/// <summary>
		/// 参数化查询参数
		/// </summary>
		protected List<ConditionItem> filter;

		private IDeviceInteractiveTaskNewRepository repo;
		protected IDeviceInteractiveTaskNewRepository Repo => repo;


		private ITaskRelatedData relatedData;

		/// <summary>
		/// 设置参数化查询参数
		/// </summary>
		/// <param name="filter"></param>
		public void SetTaskFilter(List<ConditionItem> filter)
		{
			// The filter stays in effect for every later query until it is replaced; null adds no
			// conditions.
			this.filter = filter;
		}

		/// <summary>
		/// 获取任务信息
		/// </summary>
		/// <returns></returns>
		protected List<device_interactive_task> GetTasks()
		{
			return repo.GetByPage(BuildSearch(), false);
		}

		/// <summary>
		/// 获取任务过滤条件
		/// </summary>
		/// <returns></returns>
		protected virtual List<ConditionItem> GetTaskFilters()
		{
			return new List<ConditionItem>();
		}
		#endregion

		#region 基础查询条件组装
		/// <summary>
		/// 营造基础查询条件
		/// </summary>
		/// <returns></returns>
		private SearchParameters BuildSearch()
		{
			var search = new SearchParameters();
			// Paging is off, so GetTasks returns every matching task in one list.
			search.PageInfo.IsPaging = false; 
			search.QueryModel.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.EXECUTE_STATUS),
				Value = SendTask.ExecuteStatus.Open.Ordinal()
			});
			// GetTaskFilters is called on every search, after the open-status condition.
			search.QueryModel.Items.AddRange(GetTaskFilters());
			if (filter != null)
			{
				search.QueryModel.Items.AddRange(filter);
			}
			return search;
		}
		#endregion

		/// <summary>
		/// 获取推送任务
		/// </summary>
		/// <returns></returns>
		public virtual List<string> GetPushTaskIds()
		{
			// Subclasses such as SequentialDispatcher override this to pick a subset.
			return GetTasks().Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
		}
	}
}
