using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign
{
    /// <summary>
    /// Loads the order data of a rule line's tasks before AssignWorkbenchProcessor groups them and its strategies
    /// weigh them: the shipping orders among the tasks and their lines' SKUs, into the request's
    /// order cache that the workbench's data source reads them from (GetSkuIds).
    /// </summary>
    public class AssignWorkbenchOrderDataPreLoadProcessor : IAssignWorkbenchOrderDataPreLoadProcessor
    {
        private readonly CacheShippingOrderRelatedData orderRelatedData;
        private List<IWorkbenchTaskData> taskDatas;

        public AssignWorkbenchOrderDataPreLoadProcessor(CacheShippingOrderRelatedData orderRelatedData)
        {
            this.orderRelatedData = orderRelatedData;
        }

        public void Init(workstation_assignment_rule rule, workstation_assignment_rule_detail detail, IWorkbenchService workbenchService, List<IWorkbenchTaskData> taskDatas)
        {
            this.taskDatas = taskDatas;
        }

        public void PreLoad()
        {
            // Only shipping orders have order data here; the tasks of other modules load their own.
            var orderIds = (taskDatas ?? new List<IWorkbenchTaskData>()).OfType<shipping_order>().Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (orderIds.Count == 0)
            {
                return;
            }
            orderRelatedData.Fill(orderIds, new List<shipping_order>(), detailSkuIds: new List<string>());
        }
    }
}
