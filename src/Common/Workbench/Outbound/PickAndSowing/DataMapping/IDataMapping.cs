/*
 * Maps pick and sowing data into order DTOs. Tasks exposes workbench task data, and ToOrderDto
 * builds PickAndSowingWorkbenchOrderDTO rows from a query model.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping
{
    /// <summary>
    /// 数据映射器
    /// </summary>
    public interface IDataMapping
    {
        IEnumerable<IWorkbenchTaskData> Tasks { get; }
        List<PickAndSowingWorkbenchOrderDTO> ToOrderDto(QueryModel search);
    }
}
