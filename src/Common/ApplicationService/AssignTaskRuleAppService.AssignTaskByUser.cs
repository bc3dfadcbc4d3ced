/*
 * Runs one batch task assignment for a user under a lock scoped to the operation type, operation
 * name and current warehouse. The resolved ITaskAssignProcess is set up with the type and assigns
 * by user. Its Data then goes to any processor set through SetAdditionalProcess, and a single
 * commit follows.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class AssignTaskRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Optional: it stays null unless SetAdditionalProcess is called, and a null value simply
        /// skips the extra step after assignment.
        /// </summary>
        private IDataProcessor<AssignTaskResult> additionalProcess;
        public void SetAdditionalProcess(IDataProcessor<AssignTaskResult> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public AssignTaskRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 批处理分派任务
        /// </summary>
        public void AssignTaskByUserUsingTaskAssignRule<OperationType>(string type, string userId, string operation, List<string> appointTaskIds = null, List<ConditionItem> additionalConditions = null)
        {
            var taskAssign = Unity.Resolve<ITaskAssignProcess>();
            using (var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<OperationType>(operation))
            {
                manager.SetWhId(CommonMethod.GetWhGid(Unity));
                manager.Lock();
                // Everything from here to AppServiceCommon.Commit runs while the lock is held; an
                // exception anywhere in between skips the commit.
                UnitOfWorkWrap.ProhibitCommit();
                preProcess?.Exceute();
                taskAssign.Init(type);
                taskAssign.AssignByUser(userId, appointTaskIds, additionalConditions);
                // Data is read only after AssignByUser, so the processor sees this run's
                // assignment result.
                this.additionalProcess?.Exceute(taskAssign.Data);
                AppServiceCommon.Commit(this);
            }
        }
    }
}
