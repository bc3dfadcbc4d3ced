/*
 * Produces an order priority sort string from sort data and a distribute rule.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeSort
{
    public interface IOrderPriorSort
    {
        string GetOrderPriorSort(DistributeOrderPriorSortDTO data, distribute_rule rule);
    }

}
