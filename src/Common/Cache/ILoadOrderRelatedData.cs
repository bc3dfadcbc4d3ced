/*
 * Load order cache: Register takes the order id, and the getters return the order, its details, a
 * status by step and the detail status strings.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILoadOrderRelatedData
    {
        string OrderId { get; }

        decimal MaxDetailLineId { get; }

        void Register(string orderId);

        load_order GetOrder();

        List<load_order_detail> GetDetails();

        load_status GetStatus(int step);

        List<string> GetDetailStatus();

        void SetData(load_order order, List<load_order_detail> details);
    }
}
