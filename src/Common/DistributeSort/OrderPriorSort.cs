/*
 * Base class for order-priority sorters: it keeps the work context and leaves subclasses to turn
 * the sort data and a distribute rule into a string.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeSort
{
    public abstract class OrderPriorSort : IOrderPriorSort
    {
        private IWmsWorkContext unity;
        public OrderPriorSort(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
        }

        public abstract string GetOrderPriorSort(DistributeOrderPriorSortDTO data, distribute_rule rule);
    }
}
