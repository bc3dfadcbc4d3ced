/*
 * Init takes a wave_pick_task_customer_split row, and IsCompleted exposes a read-only bool.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortOrder
{
    public interface IGridPortOrderCompleted
    {	
		void Init(wave_pick_task_customer_split gridPortOrderData);
        bool IsCompleted { get; }
    }
}
