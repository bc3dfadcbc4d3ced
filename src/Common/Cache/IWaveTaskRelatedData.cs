/*
 * The Register overloads take a task id and, optionally, a detail filter given as a LINQ
 * expression or a QueryModel. The getters return the task, its details (all or by order id), order
 * ids and view rows. LocMovingType, declared alongside, has From = 0 and To = 1.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Cache
{
	public interface IWaveTaskRelatedData
	{
		string TaskId { get; }
		void Register(string taskId);
		void Register(string taskId, Expression<Func<wave_pick_task_detail, bool>> detailsFilter);
        void Register(string taskId, QueryModel detailsFilter);

		void RegisterDetailFilter(Expression<Func<wave_pick_task_detail, bool>> detailsFilter);

		wave_pick_task GetTask();
		List<wave_pick_task_detail> GetDetails();
		List<wave_pick_task_detail> GetDetailsByOrderId(string orderId);
		List<string> GetOrderIds();
		List<v_wave_pick_task_detail_list> GetVDetails();
	}

	public enum LocMovingType
	{
		From = 0,
		To = 1
	}
}
