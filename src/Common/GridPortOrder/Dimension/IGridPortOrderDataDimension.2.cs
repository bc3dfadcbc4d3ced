/*
 * Init takes one wave pick task customer split row; GroupData exposes a list of such rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    public interface IGridPortOrderDataDimension
    {
        void Init(wave_pick_task_customer_split gridPortOrderData);
        List<wave_pick_task_customer_split> GroupData { get; }
    }
}
