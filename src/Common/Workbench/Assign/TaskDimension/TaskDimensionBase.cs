/*
 * Common base for grouping strategies, holding the workbench service that subclasses use to read
 * order ids; the factory sets it right after resolving.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public abstract class TaskDimensionBase : ITaskDimension
    {
        protected IWorkbenchService service;
        public abstract List<DimensionGroupTask> Group(List<IWorkbenchTaskData> taskDatas);

        public void SetWorkbenchService(IWorkbenchService service)
        {
            this.service = service;
        }
    }
}
