/*
 * Caches one task generation rule and its active detail lines, in execution order, for the
 * registered rule id; changing the id, or registering an empty one, clears both so they reload
 * from the repository.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 任务规则
    /// </summary>
    public class CacheGenerateTaskRuleData
    {
        protected CrudRepositoryBase repo;
        private generate_task_rule taskRule;
        private List<generate_task_rule_detail> taskRuleDetails;

        /// <summary>The repository its field holds, from the container (no constructor set it).</summary>
        public CacheGenerateTaskRuleData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public string TaskRuleId { get; private set; }

        public bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(TaskRuleId);
            }
        }

        public void Register(string taskRuleId)
        {
            if (string.IsNullOrEmpty(taskRuleId) || taskRuleId != TaskRuleId)
            {
                TaskRuleId = taskRuleId;
                this.Reset();
            }
        }

        private void Reset()
        {
            taskRule = null;
            taskRuleDetails = null;
        }

        public generate_task_rule GetTaskRule()
        {
            if (taskRule != null)
                return taskRule;

            if (IsRegistered)
            {
                // Looked up by primary key; a missing rule leaves the field null, so the next call
                // queries again.
                taskRule = repo.GetByID<generate_task_rule>(TaskRuleId);
            }

            return taskRule;
        }

        public List<generate_task_rule_detail> GetTaskRuleDetails()
        {
            // An empty detail list is not kept as a hit, so a rule without active lines is queried
            // on every call.
            if (taskRuleDetails != null && taskRuleDetails.Any())
                return taskRuleDetails;

            if (IsRegistered)
            {
                // Only lines with IS_ACTIVE "Y" are loaded, sorted by EXECUTE_SEQ_NO ascending.
                // Example: active lines with sequence numbers 3, 1 and 2 come back as 1, 2, 3.
                taskRuleDetails = repo.GetQueryableByQuery<generate_task_rule_detail>(n => n.GENERATE_TASK_RULE_ID == TaskRuleId && n.IS_ACTIVE == "Y")
                    .OrderBy(n => n.EXECUTE_SEQ_NO).ToList();
            }
            return taskRuleDetails;
        }
    }
}
