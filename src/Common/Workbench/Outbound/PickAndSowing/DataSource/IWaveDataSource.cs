/*
 * Wave source: GetOrders returns wave rows that match a query model.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    public interface IWaveDataSource
    {
        List<wave> GetOrders(QueryModel search);
    }
}
