/*
 * A filter that keeps every task, returning the same list instance it was given without copying
 * it.
 */
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    /// <summary>
    /// 空任务过滤器
    /// </summary>
    public class NullTaskFilter : ITaskFilter
    {
        public List<IWorkbenchTaskData> Filter(List<IWorkbenchTaskData> taskDatas)
        {
            return taskDatas;
        }
    }
}
