/*
 * Stops a user from taking a stock count task that already has an assignee. Init must supply the
 * user, task id and detail type before Exceute runs, and the check reads the ASSIGN_BY of the
 * first matching count detail row.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class ManualAssignInvCountTaskProcessor : ICommandProcessor
    {
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private string userId;
        private string taskId;
        private string invCountDetailType;

        public ManualAssignInvCountTaskProcessor(CrudRepositoryBase repo) 
        {
            this.repo = repo;
        }

        public void Init(string userId, string taskId, string invCountDetailType)
        {
            this.userId = userId;
            this.taskId = taskId;
            this.invCountDetailType = invCountDetailType;
        }

        public void Exceute()
        {
            CheckAssignUser();
        }
       
        private void CheckAssignUser()
        {
            // Only the first matching row's assignee is read, so the other rows are never
            // compared.
            var assignBys = repo.GetQueryableByQuery<inv_count_detail>(n => n.INVCOUNT_TASK_ID == taskId && n.INVCOUNT_DETAIL_TYPE == invCountDetailType).Select(n => n.ASSIGN_BY).FirstOrDefault();
            // No row, or an empty assignee, means the task is free, and Exceute then returns.
            if (string.IsNullOrEmpty(assignBys)) { return; }
            if (!assignBys.Equals(userId, StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessException(string.Format(C.R("盘点任务[{0}]已指派给[{1}]"), taskId, assignBys));
            }

            // This is reached when the assignee is the same user, ignoring case. It also throws,
            // but with its own message and the rule code TASKASSIGNRULE000001, which sets it apart
            // from the other-user case.
            throw new BusinessException(string.Format(C.R("盘点任务[{0}]已指派"), taskId), "TASKASSIGNRULE000001");
        }
    }
}
