/*
 * Cached data for one vas_order: Register takes the order id, and Reset and IsRegisteredOrder act
 * on that registration. The getters return the order, its details, finish details, class types,
 * stockups, picks and status rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IVasOrderRelatedData
    {
        string OrderId { get; }

        bool IsRegistered { get; }

        void Register(string orderId);

        void Reset();
        bool IsRegisteredOrder(string orderId);

        vas_order GetOrder();

        List<vas_order_detail> GetDetails();

        List<vas_finish_detail> GetFinishDetails();

        List<vas_class_type> GetClassType();

        /// <summary>
        /// Unlike the assembly cache, the detail line ids here are int.
        /// </summary>
        List<vas_order_detail> GetDetails(ICollection<int> lindIds);

        List<production_stockup_detail> GetStockups();

        List<production_stockup_detail> GetStockups(IList<string> guids);

        List<vas_pick_detail> GetPickDetails();

        List<vas_status> GetStatus();

        vas_status GetStatus(int step);
        decimal GetMaxDetailLineId();
    }
}
