/*
 * Sequential dispatch strategies, each narrowing a passage's candidate tasks before the base class
 * picks one. Two of them add module and task type conditions: package single-move for outbound
 * return, and mobile putaway for putaway. The sequence strategy keeps the base conditions
 * unchanged. The buffer strategy filters the task list in memory before handing it to the base
 * filter.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;


namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
	/// <summary>
	/// 出库回库货位优先缓冲
	/// </summary>
	public class OutboundReturnLocPriorityStrategy : SequentialStrategyBase
	{
		public OutboundReturnLocPriorityStrategy(ITaskDispatchRuleRelatedData relatedData, IConstraintService constraintService) : base(relatedData, constraintService)
		{
		}

		protected override QueryModel BuildConditions(string constraintsId)
		{
			var qm = base.BuildConditions(constraintsId);
			qm.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.MODULE),
				Value = Module.Package.Code()
			});
			qm.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.TASK_TYPE),
				Value = DeviceTaskType.SingleMove.Code()
			});
			return qm;
		}
	}

	/// <summary>
	/// 上架缓冲线区优先调度
	/// </summary>
	public class PutawayBufferPriorityStrategy : SequentialStrategyBase
	{
		#region 构造函数
		public PutawayBufferPriorityStrategy(ITaskDispatchRuleRelatedData relatedData, IConstraintService constraintService,
			CacheLocationData locationData
			) : base(relatedData, constraintService)
		{
			this.locationData = locationData;
		}
		#endregion
		private CacheLocationData locationData;
		protected override List<device_interactive_task> Filter(List<device_interactive_task> tasks, QueryModel conditions)
		{
			// passageId comes from the base class; a passage that is missing from the cache, or
			// has a null or non-positive buffer quantity, disables this strategy by returning no
			// tasks.
			var passage = locationData.GetPassageById(passageId);
			if (passage == null || (passage.PUTAWAY_BUFFER_QTY ?? 0) <= 0)
			{
				return new List<device_interactive_task>();
			}
			var stock = tasks
				.Where(n => n.MODULE == Module.Mobile.Code() && n.TASK_TYPE == DeviceTaskType.Putaway.Code())
				.ToList();
			// Fires only once enough mobile putaway tasks have collected: with a buffer quantity
			// of 3, two waiting tasks give an empty list, while three are passed on to the base
			// filter.
			if (stock.Count < (passage.PUTAWAY_BUFFER_QTY ?? 0))
			{
				return new List<device_interactive_task>();
			}
			return base.Filter(stock, conditions);
		}
	}

	/// <summary>
	/// 上架优先调度
	/// </summary>
	public class PutawayPriorityStrategy : SequentialStrategyBase
	{
		public PutawayPriorityStrategy(ITaskDispatchRuleRelatedData relatedData, IConstraintService constraintService) : base(relatedData, constraintService)
		{
		}

		protected override QueryModel BuildConditions(string constraintsId)
		{
			// Same shape as the outbound-return strategy, but limited to mobile putaway tasks.
			var qm = base.BuildConditions(constraintsId);
			qm.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.MODULE),
				Value = Module.Mobile.Code()
			});
			qm.Items.Add(new ConditionItem
			{
				Field = nameof(device_interactive_task.TASK_TYPE),
				Value = DeviceTaskType.Putaway.Code()
			});
			return qm;
		}
	}

	/// <summary>
	/// 按顺序调度
	/// </summary>
	public class SequenceStrategy : SequentialStrategyBase
	{
		/// <summary>
		/// Adds no condition or filter of its own and relies entirely on the base class.
		/// </summary>
		public SequenceStrategy(ITaskDispatchRuleRelatedData relatedData, IConstraintService constraintService) : base(relatedData, constraintService)
		{
		}
	}
}
