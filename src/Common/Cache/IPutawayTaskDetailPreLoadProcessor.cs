/*
 * PreLoad takes putaway task detail guids; GetOrders returns putaway_task_detail rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IPutawayTaskDetailPreLoadProcessor
    {
        List<putaway_task_detail> GetOrders();
        void PreLoad(List<string> guIds);
    }
}
