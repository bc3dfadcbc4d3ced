/*
 * GetOrderPriorSort returns a string from sort data and a distribute_rule. The factory's
 * CreateOrderPriorSort takes no arguments.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeSort
{
    public interface IOrderPriorSort
    {
        string GetOrderPriorSort(DistributeOrderPriorSortDTO data, distribute_rule rule);
    }

    public interface IOrderPriorSortFactory
    {
        IOrderPriorSort CreateOrderPriorSort();
    }
}
