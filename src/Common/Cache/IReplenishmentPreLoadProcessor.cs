/*
 * PreLoad takes replenishment ids; GetOrders returns replenishment rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IReplenishmentPreLoadProcessor
    {
        List<replenishment> GetOrders();
        void PreLoad(List<string> replenishmentIds);
    }
}
