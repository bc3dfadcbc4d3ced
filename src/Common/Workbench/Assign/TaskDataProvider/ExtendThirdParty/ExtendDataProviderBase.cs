/*
 * Turns order ids from an outside source into tasks: subclasses supply the ids, and this base
 * searches the workbench service for tasks whose order id field is in each batch. Rule reads the
 * order-level rule from the related data every time it is used.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache.Rule;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider.ExtendThirdParty
{
    public abstract class ExtendDataProviderBase : TaskDataProviderBase
    {
        private IWorkstationAssignmentRuleRelatedData ruleRelatedData;
        protected workstation_assignment_rule Rule=> ruleRelatedData.GetOrder();

        protected abstract List<string> GetOrderIds();

        public ExtendDataProviderBase(IWorkstationAssignmentRuleRelatedData ruleRelatedData)
        {
            this.ruleRelatedData = ruleRelatedData;
        }

        public override List<IWorkbenchTaskData> GetTaskDatas(List<equipment_management> equs)
        {
            var tasks = new List<IWorkbenchTaskData>();
            var ids = GetOrderIds();
            // Null or empty ids give an empty list without any search.
            if (ids != null && ids.Count > 0)
            {
                var batchOprocess = new BatchProcess<string>(ids, 1000);
                while (!batchOprocess.IsProcessEnd)
                {
                    var batch = batchOprocess.GetProcessData();

                    // A fresh query per batch, so conditions never pile up across batches.
                    var searchModel = new QueryModel();
                    searchModel.Items.Add(new ConditionItem()
                    {
                        Field = service.OrderIdField,
                        Method = QueryMethod.In,
                        Value = batch
                    });
                    var p = service.SearchTasks(searchModel, new PageInfo()
                    {
                        PageSize = 1000
                    });
                    // Results from every batch are appended in batch order into one list.
                    tasks.AddRange(p);
                }
            }
            return tasks;
        }
    }
}
