/*
 * Narrows the dispatcher's task query to tasks that the server pushes and whose issued mode
 * matches the subclass's IssuedMode, so each concrete automatic dispatcher sees only its own mode.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate
{
	public abstract class AutomateDispatcherBase : DispatcherBase
	{
		#region 构造函数
		protected AutomateDispatcherBase(IDeviceInteractiveTaskNewRepository repo, ITaskRelatedData relatedData) : base(repo, relatedData)
		{
		}
		#endregion


		#region 需要子类覆盖的属性
		protected abstract TaskIssuedMode IssuedMode { get; }
		#endregion

		/// <summary>
		/// Builds a new list on each call, so a subclass can append to it, as SequentialDispatcher
		/// does.
		/// </summary>
		protected override List<ConditionItem> GetTaskFilters()
		{
			return new List<ConditionItem>{
				new ConditionItem {
					Field = nameof(device_interactive_task.TASK_PUSH_MODE),
					Value = TaskPushMode.BeSendByServer.OrdinalCode()
				},
				new ConditionItem
				{
					Field = nameof(device_interactive_task.TASK_ISSUED_MODE),
					Value = IssuedMode.OrdinalCode()
				},
			};
		}
	}
}
