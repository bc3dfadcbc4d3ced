/*
 * Merges pick-task groups whose area belongs to a relay rule into one group, and leaves other
 * groups and leftover tasks as they were. Init must run first: it stores the generation rule
 * detail and its comma-separated task dimensions, and both Merge and the merged group's key depend
 * on them. Merge acts only when the rule names a relay rule and its dimensions mention AREA_ID. It
 * loads that relay rule through the shared cache and throws if the rule is gone. It returns the
 * input unchanged when the rule has no details; otherwise tasks in relay areas are pooled per
 * area, then concatenated in relay detail order.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.RequestDTo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
using SCM.WMS7.Service.Common.Processor.VasMethodGroup;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public partial class MergeGroupDataProcess
    {
        private IWmsWorkContext unity;
        protected CrudRepositoryBase crud;
        protected CacheRelayRuleData cacheRelayRuleData;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private generate_task_rule_detail _taskRuleDetail;
        /// <summary>
        /// Filled by Merge from the cache; its order sets the area order inside the merged group.
        /// </summary>
        private List<relay_rule_set_detail> _relayRuleDetails;
        /// <summary>任务维度字段（TASK_DIMENSION），合并组的键由它们生成</summary>
        private List<string> _groupFields = new List<string>();

        /// <summary>
        /// The repository, relay rule cache and unit of work of the work context.
        /// </summary>
        public MergeGroupDataProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.crud = unity.Resolve<CrudRepositoryBase>();
            this.cacheRelayRuleData = unity.Resolve<CacheRelayRuleData>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        public void Init(generate_task_rule_detail taskRuleDetail)
        {
            _taskRuleDetail = taskRuleDetail;
            // Splits TASK_DIMENSION on commas, so "AREA_ID,CUSTOMER_ID" gives two fields.
            _groupFields.AddRange(taskRuleDetail.TASK_DIMENSION.Split(",").ToList());
        }
        public List<IGrouping<string, WavePickTaskReturn>> Merge(List<IGrouping<string, WavePickTaskReturn>> groups)
        {
            if (!IsNeedMerge())
            {
                return groups;
            }
            // The cache is pointed at this relay rule before the existence check and the detail
            // lookup read from it.
            cacheRelayRuleData.Register(_taskRuleDetail.RELAY_RULE_ID);
            CheckRelayRuleExist();
            this._relayRuleDetails = this.cacheRelayRuleData.GetRelayRuleDetails();
            if (this._relayRuleDetails == null || !this._relayRuleDetails.Any())
            {
                return groups;
            }
            return MergeGroupProcessData(groups);
        }
        public List<IGrouping<string, WavePickTaskReturn>> MergeGroupProcessData(List<IGrouping<string, WavePickTaskReturn>> groups)
        {
            var areaIds = _relayRuleDetails.Distinct().Select(a => a.AREA_ID).ToList();
            var newGroups = new List<IGrouping<string, WavePickTaskReturn>>();

            var groupDataTaskReturns = new Dictionary<string, List<WavePickTaskReturn>>();
            foreach (var group in groups)
            {
                // A group is judged by its first task's area; groups outside every relay area pass
                // through as they are.
                if (!areaIds.Contains(group.First().AREA_ID))
                {
                    newGroups.Add(group);
                    continue;
                }

                // Takes the tasks that lie in any relay area and pools them under the group's
                // area.
                var groupTasks = GetConstraintTasks(group.ToList());
                if (groupTasks.Any())
                {
                    var areaId = group.First().AREA_ID;
                    if (!groupDataTaskReturns.ContainsKey(areaId))
                    {
                        groupDataTaskReturns.Add(areaId, new List<WavePickTaskReturn>());
                    }
                    groupDataTaskReturns[areaId].AddRange(groupTasks);
                }
                // When only some tasks were taken, the rest stay in a group under the original
                // key; a group whose tasks were all taken drops out of the output.
                if (group.Count() != groupTasks.Count())
                {
                    var leftTasks = group.ToList();
                    leftTasks.RemoveAll(groupTasks);
                    newGroups.Add(new GroupingWrapper<string, WavePickTaskReturn>(group.Key, leftTasks));
                }
            }
            // All pooled tasks become one group, added after the groups that passed through.
            // Example: relay areas A then B, with groups in B (3 tasks), C and A (2 tasks), give
            // C's group, then one group of A's 2 tasks followed by B's 3.
            if (groupDataTaskReturns.Count > 0)
            {
                var tasks = SortMergeData(groupDataTaskReturns);

                // The key is generated from the dimension fields over the merged tasks.
                newGroups.Add(new GroupingWrapper<string, WavePickTaskReturn>(
                    CommonMethod.GenerateUniqueKey(tasks, this._groupFields.ToArray()), tasks));
            }
                
            return newGroups;
        }
        public List<WavePickTaskReturn> SortMergeData(Dictionary<string, List<WavePickTaskReturn>> wavePickTaskReturns)
        {
            var result = new List<WavePickTaskReturn>();
            // Walks the relay details in order, so areas come out in rule order, not in the order
            // their groups arrived.
            foreach (var areaId in _relayRuleDetails)
            {
                if (wavePickTaskReturns.ContainsKey(areaId.AREA_ID))
                {
                    result.AddRange(wavePickTaskReturns[areaId.AREA_ID]);
                }
            }

            return result;
        }
        /// <summary>
        /// The tasks of the group that the relay rule takes: those in one of the rule's areas.
        /// </summary>
        private List<WavePickTaskReturn> GetConstraintTasks(List<WavePickTaskReturn> tasks)
        {
            var areaIds = _relayRuleDetails.Select(a => a.AREA_ID).ToList();
            return tasks.Where(n => areaIds.Contains(n.AREA_ID)).ToList();
        }

        private bool IsNeedMerge()
        {
            return !string.IsNullOrEmpty(_taskRuleDetail.RELAY_RULE_ID) &&
                   _taskRuleDetail.TASK_DIMENSION.Contains("AREA_ID");
        }
        private void CheckRelayRuleExist()
        {
            // Throws a business error naming the relay rule id when the cache holds no rule for
            // it.
            if (cacheRelayRuleData.GetRelayRule() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("RELAY_RULE_SET_ID"), cacheRelayRuleData.RelayRuleId));
            }
        }
    }
}
