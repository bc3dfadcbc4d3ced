/*
 * Declares mapping from a pick-and-sow data source to order DTOs. The factory wraps one
 * IDataSource, Tasks exposes task data as an enumerable, and ToOrderDto builds order DTOs for a
 * query.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping
{
    /// <summary>
    /// 数据映射员基类
    /// </summary>
    public interface IDataMapping
    {
        IEnumerable<IWorkbenchTaskData> Tasks { get; }

        List<PickAndSowingWorkbenchOrderDTO> ToOrderDto(QueryModel search);
    }

    public interface IDataMappingFactory
    {
        IDataMapping Create(IDataSource dataSource);
    }
}
