/*
 * Puts each task in its own group with an empty group id and the single order id the service
 * reports for it, keeping the input order.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public class SigleTaskDimension : TaskDimensionBase
    {
        public override List<DimensionGroupTask> Group(List<IWorkbenchTaskData> taskDatas)
        {
            return taskDatas.Select(n => new DimensionGroupTask()
            {
                GroupId=string.Empty,
                Tasks=new List<IWorkbenchTaskData>() { n},
                OrderIds=new List<string>() { service.GetOrderId(n)},
            }).ToList();
        }
    }
}
