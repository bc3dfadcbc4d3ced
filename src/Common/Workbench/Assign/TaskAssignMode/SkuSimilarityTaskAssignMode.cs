/*
 * Picks for each equipment the not-yet-handed-out task groups whose SKUs best match what it is
 * already processing, using that work's SKUs as the benchmark when there is any. Only the first
 * result set is used, cut to qty, and the chosen groups are remembered until Init clears them, so
 * no group goes to two equipment in one run. The provider, service and rule detail setters must
 * run before GetEquipmentTasks.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode
{
    public class SkuSimilarityTaskAssignMode : TaskAssignModeBase
    {
        private workstation_assignment_rule_detail ruleDetail;


        private IOrderSkuSimilarity orderSkuSimilarity;
        private ITaskDataProvider taskDataProvider;
        private IWorkbenchService service;


        private List<DimensionGroupTask> selectedTasks;
        public SkuSimilarityTaskAssignMode(IOrderSkuSimilarity orderSkuSimilarity)
        {
            this.orderSkuSimilarity = orderSkuSimilarity;
        }

        protected override void Reset()
        {
            selectedTasks = new List<DimensionGroupTask>();
        }
        public void SetTaskDataProvider(ITaskDataProvider taskDataProvider)
        {
            this.taskDataProvider = taskDataProvider;
        }


        public void SetWorkbenchService(IWorkbenchService service)
        {
            this.service = service;
        }
        public void SetRuleDetail(workstation_assignment_rule_detail ruleDetail)
        {
            this.ruleDetail = ruleDetail;
        }


        public override List<DimensionGroupTask> GetEquipmentTasks(equipment_management equ, int qty)
        {
            // Index counts only the groups still unselected, so it numbers the input sent to the
            // similarity calculation, not positions in groupTasks.
            int idx = 0;
            var equProcessTasks = taskDataProvider.GetEquipmentProcessingTaskDatas(equ);
            var ordersData = groupTasks.Where(n => !selectedTasks.Contains(n)).Select(n => new OrderSkuSimilarityData()
            {
                OrderId = n.OrderIds.First(),
                SkuOwnerId = string.Empty,
                Index = idx++,
                SkuIds = service.GetSkuIds(n.OrderIds),
            }).ToList();

            // Cleared first so a benchmark from the previous equipment does not carry over to one
            // with no processing tasks.
            orderSkuSimilarity.SetBenchmarkOrder(null);
            if (equProcessTasks.Count > 0)
            {
                orderSkuSimilarity.SetBenchmarkOrder(new OrderSkuSimilarityData()
                {
                    OrderId = "Benchmark",
                    SkuOwnerId = string.Empty,
                    SkuIds = service.GetSkuIds(equProcessTasks),
                });
            }
            var results = orderSkuSimilarity.Calculate(ordersData, new OrderSkuSimilarityOptions()
            {
                ThresholdRate = ruleDetail.SIMILARITY_RATIO.GetValueOrDefault(),
            });
            if (results.Count == 0)
            {
                return new List<DimensionGroupTask>();
            }
            // Each group is keyed by its first order id, matching the OrderId sent in;
            // ToDictionary throws if two groups share a first order id.
            var OrderIdMap = groupTasks.ToDictionary(n => n.OrderIds.First(), n => n);
            var tasks = results.First().Results.Select(n => OrderIdMap[n.OrderId]).Take(qty).ToList();
            selectedTasks.AddRange(tasks);
            return tasks;
        }
    }
}
