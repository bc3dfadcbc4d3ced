/*
 * Init takes one wave_pick_task_customer_split row, and GroupData exposes a read-only list of such
 * rows.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
	public interface IGridPortOrderDataDimension
	{
		void Init(wave_pick_task_customer_split gridPortOrderData);
		List<wave_pick_task_customer_split> GroupData { get; }
	}
}
