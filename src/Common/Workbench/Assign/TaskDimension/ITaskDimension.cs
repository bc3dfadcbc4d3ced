/*
 * Groups workbench task data into DimensionGroupTask lists, with the workbench service supplied
 * through its own setter.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    /// <summary>
    /// 用于按维度分组task
    /// </summary>
    public interface ITaskDimension
    {
        void SetWorkbenchService(IWorkbenchService service);
        List<DimensionGroupTask> Group(List<IWorkbenchTaskData> taskDatas);
    }
}
