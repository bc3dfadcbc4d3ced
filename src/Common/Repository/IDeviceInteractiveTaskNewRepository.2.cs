/*
 * Repository for device_interactive_task records that adds GetPassageIds, turning a QueryModel
 * condition into a list of decimal passage IDs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IDeviceInteractiveTaskNewRepository : IRepository<device_interactive_task>
    {
        List<decimal> GetPassageIds(QueryModel search);
    }
}
