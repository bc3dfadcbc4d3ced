/*
 * Narrows a list of workbench task data to another list of the same type.
 */
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    /// <summary>
    /// 任务过滤。
    /// </summary>
    public interface ITaskFilter
    {
        List<IWorkbenchTaskData> Filter(List<IWorkbenchTaskData> taskDatas);
    }
}
