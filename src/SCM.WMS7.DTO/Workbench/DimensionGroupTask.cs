/*
 * Groups tasks typed as IWorkbenchTaskData under one GroupId, together with the order ids they
 * cover.
 */
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Workbench
{
    public class DimensionGroupTask
    {
        public string GroupId { get; set; }
        public List<string> OrderIds { get; set; }
        public List<IWorkbenchTaskData> Tasks { get; set; }
    }
}
