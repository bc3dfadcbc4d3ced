/*
 * Generates first and second inventory count details, and looks up or assigns count tasks to
 * users. The two generation methods take a NoWait lock keyed on the count or task ID, run an
 * optional pre-step, let InvInfoService generate details with EnableNewUnitWork set, and commit
 * once. Task lookup and assignment both filter on the count detail type through
 * BuildDetailConditions. Assignment is delegated to AssignTaskRuleAppService, optionally limited
 * to one task through a manual processor, and carries the processor set with SetAdditionalProcess.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Infrastructure.Const;
using Quantum.Infrastructure.Extensions;
using SCM.WMS7.DTO.AsyncModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Quantum.FrameWorkCore.Log;
using wmsEnum = SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class InvCountAppService : AppServiceBase
    {
        /// <summary>
        /// This processor is handed to AssignTaskRuleAppService on each AssignInvCountTaskByUser
        /// call. It remains null until SetAdditionalProcess is called.
        /// </summary>
        private IDataProcessor<AssignTaskResult> additionalProcess;
        public void SetAdditionalProcess(IDataProcessor<AssignTaskResult> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public InvCountAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void GenFirstCountDetail(string invCountId, Processor.IDataFilter<inv_count_detail> filterProcess = null)
        {
            using (var lockHandle = GetQuantumLockManager<wmsEnum.InvCountOprationDesc>("InvCountGenerateFSTDetail", invCountId, null, LockCondition.NoWait))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                // Only the first-count lock gets an explicit expiry of 10000, and it is set before
                // Lock.
                lockHandle.SetExpireTime(10000);
                lockHandle.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                additionProcess?.Exceute();
                var service = Unity.Resolve<InvInfoService>();
                service.EnableNewUnitWork = true;
                // Every optional argument is null or false except the caller's filter, which is
                // passed through as the last argument.
                service.GenFirstCountDetail(invCountId, null, null, null, null, false ,null, filterProcess);
                // Commit后再发消息，防止多线程取不到数据
                Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync((taskUnity) =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
        }


        public void GenSecondCountDetailByTask(string invCountId, string taskId)
        {
            // Second-count generation is locked on the task ID rather than the count ID.
            using (var lockHandle = GetQuantumLockManager<wmsEnum.InvCountOprationDesc>("InvCountGenerateRECDetailByTask", taskId, null, LockCondition.NoWait))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                additionProcess?.Exceute();
                var service = Unity.Resolve<InvInfoService>();
                service.EnableNewUnitWork = true;
                service.GenSecondCountDetailByTask(invCountId, taskId);
                Commit();
            }
        }

        public List<string> GetInvCountTaskIdsByUser(string userId, string invCountId, string invCountDetailType)
        {
            var assignService = Unity.Resolve<ITaskAssignProcess>();
            assignService.Init(wmsEnum.AssignType.InvCount.Code() );
            // These conditions include the count ID, so both lookups are limited to this count.
            // Assigned task IDs come first in the result, followed by unassigned ones.
            var conditions = BuildDetailConditions(invCountDetailType, invCountId);
            var taskIds = assignService.GetAssingedTaskIds(userId, conditions);
            taskIds.AddRange(assignService.GetUnassingedTaskIdsByUser(userId, conditions));

            return taskIds;
        }

        public void AssignInvCountTaskByUser(string userId, string taskId, string invCountDetailType)
        {
            var assignService = Unity.Resolve<AssignTaskRuleAppService>();
            try
            {
                List<string> taskIds = null;
                // With a task ID, assignment is limited to that one task and the manual processor
                // is set as the pre-process. With a null or empty taskId, taskIds stays null and
                // no pre-process is set.
                if (!string.IsNullOrEmpty(taskId))
                {
                    taskIds = new List<string>() { taskId };
                    var manualService = Unity.Resolve<ManualAssignInvCountTaskProcessor>();
                    manualService.Init(userId, taskId, invCountDetailType);
                    assignService.SetPreProcess(manualService);
                }
                assignService.SetAdditionalProcess(additionalProcess);
                // The conditions here omit the count ID, so they restrict only the detail type.
                var conditions = BuildDetailConditions(invCountDetailType);
                assignService.AssignTaskByUserUsingTaskAssignRule<wmsEnum.InvCountOperationDesc>(wmsEnum.AssignType.InvCount.Code(), 
                    userId, "InvCountAssignTaskByUser", taskIds, conditions);
            }
            catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException e1)
            {
                // Only business error TASKASSIGNRULE000001 is swallowed. Other business errors are
                // rethrown without passing through the logging catch below, while all non-business
                // exceptions are logged and rethrown.
                if (e1.MesssageCode == "TASKASSIGNRULE000001")
                {
                    // 当规则没有找到任务的时候，不作任何操作
                    return;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                e.LogFullException($"{userId}指派盘点任务失败:");
                throw;
            }
        }

        /// <summary>
        /// The prefix is the upper-cased INV_COUNT_DETAIL. For example, type "FST" with count "IC1"
        /// yields INVCOUNT_DETAIL_TYPE=FST and INVCOUNT_ID=IC1, while a null or empty count ID
        /// yields only the type condition.
        /// </summary>
        private static List<ConditionItem> BuildDetailConditions(string invCountDetailType, string invCountId = null)
        {
            string prefix = "inv_count_detail".ToUpper();
            var conditions = new List<ConditionItem>() {
                    // 盘点单
                    new ConditionItem() { Field ="INVCOUNT_DETAIL_TYPE", Value= invCountDetailType, Prefix=prefix }
            };
            if (!string.IsNullOrEmpty(invCountId))
            {
                conditions.Add(new ConditionItem() { Field = "INVCOUNT_ID", Value = invCountId, Prefix = prefix });
            }

            return conditions;
        }
    }
}
