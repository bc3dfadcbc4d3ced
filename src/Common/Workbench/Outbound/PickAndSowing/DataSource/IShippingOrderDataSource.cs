/*
 * Shipping order source: GetOrders finds v_shipping_list rows by a query, and GetTasks turns such
 * rows into workbench task data.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    public interface IShippingOrderDataSource
    {
        List<v_shipping_list> GetOrders(QueryModel search);

        List<IWorkbenchTaskData> GetTasks(List<v_shipping_list> vorders);
    }
}
