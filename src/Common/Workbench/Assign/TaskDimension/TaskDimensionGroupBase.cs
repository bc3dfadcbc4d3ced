/*
 * Groups tasks by a key that subclasses compute per task, making one group per distinct key with
 * the service's order ids for its tasks.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public abstract class TaskDimensionGroupBase : TaskDimensionBase
    {
        public abstract string GetGroupKey(IWorkbenchTaskData task);

        public override List<DimensionGroupTask> Group(List<IWorkbenchTaskData> taskDatas)
        {
            // GroupBy keeps groups in the order their keys first appear and tasks in input order;
            // a null key is allowed and forms its own group.
            return taskDatas.GroupBy(n =>
            {
                return GetGroupKey(n);
            }).Select(n =>
            {
                var tasks = n.ToList();
                return new DimensionGroupTask()
                {
                    GroupId = n.Key,
                    Tasks = tasks,
                    OrderIds = service.GetOrderIds(tasks)
                };
            }).ToList();
        }
    }
}
